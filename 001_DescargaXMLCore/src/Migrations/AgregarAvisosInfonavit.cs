#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarAvisosInfonavit : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoing this migration drops both tables, deleting every stored notice and reference
            // value.
            migrationBuilder.DropTable(
                name: "AvisosInfonavit");

            migrationBuilder.DropTable(
                name: "ValoresInfonavit");
        }
    }
}
