using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarBasesContablesEmpresa : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops these four tables with all their rows, so reapplying the
            // migration brings them back empty.
            migrationBuilder.DropTable(
                name: "EliminacionesEmpresa");

            migrationBuilder.DropTable(
                name: "EmpresasBasesContables");

            migrationBuilder.DropTable(
                name: "RevalidacionesContables");

            migrationBuilder.DropTable(
                name: "SolicitudesEliminacionEmpresa");

            // IF EXISTS: este índice podría ya no existir si la tabla Empresas fue recreada
            // en EF design-time y EF “olvidó” crearlo. IF EXISTS lo hace idempotente.
            migrationBuilder.Sql("DROP INDEX IF EXISTS [IX_Empresas_GuidEmpresaDalriren] ON [Empresas]");

            // Dropping these columns discards their values on every existing manual backup.
            migrationBuilder.DropColumn(
                name: "ExentoDeLimpieza",
                table: "RespaldosManuales");

            migrationBuilder.DropColumn(
                name: "Motivo",
                table: "RespaldosManuales");
        }
    }
}
