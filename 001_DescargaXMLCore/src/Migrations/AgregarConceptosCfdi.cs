using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarConceptosCfdi : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every stored line item along with the table.
            migrationBuilder.DropTable(
                name: "CfdiConceptos");

            // Stored LecturaFiscalV15 values are lost with the column.
            migrationBuilder.DropColumn(
                name: "LecturaFiscalV15",
                table: "Cfdis");
        }
    }
}
