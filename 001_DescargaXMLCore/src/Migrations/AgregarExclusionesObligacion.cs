using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarExclusionesObligacion : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both tables outright, so every stored exclusion and facility rule
            // is lost.
            migrationBuilder.DropTable(
                name: "ExclusionesObligacion");

            migrationBuilder.DropTable(
                name: "ReglasFacilidad");
        }
    }
}
