using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarTercerosDiot : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Operations belong to a supplier, so this table is dropped before TercerosDiot.
            migrationBuilder.DropTable(
                name: "OperacionesTerceroDiot");

            // Rolling back deletes all stored supplier data.
            migrationBuilder.DropTable(
                name: "TercerosDiot");
        }
    }
}
