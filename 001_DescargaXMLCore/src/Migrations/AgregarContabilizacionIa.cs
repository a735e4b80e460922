using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarContabilizacionIa : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dependent tables are dropped before the tables they reference, because SQL Server
            // refuses to drop a table still referenced by a foreign key.
            migrationBuilder.DropTable(
                name: "GeneracionesPolizasCfdi");

            migrationBuilder.DropTable(
                name: "MovimientosConciliacion");

            migrationBuilder.DropTable(
                name: "GeneracionesPolizas");

            migrationBuilder.DropTable(
                name: "ConciliacionesBancarias");
        }
    }
}
