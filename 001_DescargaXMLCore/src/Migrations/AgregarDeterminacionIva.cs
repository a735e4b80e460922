using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarDeterminacionIva : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop deletes the table with all its rows, so rolling back discards any stored
            // tax data.
            migrationBuilder.DropTable("ConfiguracionesIva");
            migrationBuilder.DropTable("DecisionesIvaCfdi");
            migrationBuilder.DropTable("DecisionesIvaPago");
            migrationBuilder.DropTable("DeterminacionesIva");
            migrationBuilder.DropTable("DevolucionesIva");
        }
    }
}
