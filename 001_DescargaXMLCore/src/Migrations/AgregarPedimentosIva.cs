using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarPedimentosIva : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every row stored in these three tables; this method keeps no
            // copy.
            migrationBuilder.DropTable(
                name: "ConceptosPedimento");

            migrationBuilder.DropTable(
                name: "DecisionesIvaPedimento");

            migrationBuilder.DropTable(
                name: "ProveedoresImportacionDiot");

            // Dropping these Cfdis columns loses their values for every invoice.
            migrationBuilder.DropColumn(
                name: "EsPedimento",
                table: "Cfdis");

            migrationBuilder.DropColumn(
                name: "LecturaFiscalV13",
                table: "Cfdis");
        }
    }
}
