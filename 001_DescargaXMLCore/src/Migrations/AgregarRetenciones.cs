using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations;

public partial class AgregarRetenciones : Migration
{
    /// <summary>
    /// Reverts this migration; the dropped tables and the Logs column lose all their data.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "LotesRetenciones");

        migrationBuilder.DropTable(
            name: "RetencionesDescargadas");

        migrationBuilder.DropColumn(
            name: "LoteRetencionesId",
            table: "Logs");
    }
}
