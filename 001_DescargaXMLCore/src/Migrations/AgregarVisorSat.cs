using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarVisorSat : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting deletes the three viewer tables together with every stored row.
            migrationBuilder.DropTable(name: "VisorFacturas");
            migrationBuilder.DropTable(name: "VisorNominaAnual");
            migrationBuilder.DropTable(name: "VisorNominaMeses");
            // Removes the scheduled day and hour values from every job configuration row.
            migrationBuilder.DropColumn(name: "DiaVisorSat", table: "ConfiguracionesJob");
            migrationBuilder.DropColumn(name: "HoraVisorSat", table: "ConfiguracionesJob");
        }
    }
}
