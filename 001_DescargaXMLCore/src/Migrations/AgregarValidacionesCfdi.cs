#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    public partial class AgregarValidacionesCfdi : Migration
    {
        /// <summary>
        /// Rolling back deletes three tables and four columns along with any data they hold;
        /// nothing here copies that data elsewhere first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "RegimenesConstancia");

            migrationBuilder.DropTable(name: "RevisionesValidacion");

            migrationBuilder.DropTable(name: "ValidacionesDesactivadas");

            migrationBuilder.DropColumn(name: "RegimenesLeidosUtc", table: "ConstanciasFiscales");

            migrationBuilder.DropColumn(name: "ConceptosConCuentaPredial", table: "Cfdis");

            migrationBuilder.DropColumn(name: "LecturaFiscalV14", table: "Cfdis");

            migrationBuilder.DropColumn(name: "RegimenFiscalReceptor", table: "Cfdis");
        }
    }
}
