/*
 * Schema migration for AppDbContext that adds two retention-related columns to the CFDI table in
 * Up and removes them in Down, so applying then reverting leaves the table as before.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DescargaXML.Core.Datos.AppDbContext))]
    [Migration("20261024041957_AgregarRetenciones")]
    public partial class AgregarRetenciones : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The non-null bit column needs a default so rows already in the table get false.
            migrationBuilder.AddColumn<bool>(
                name: "EsRetencion",
                table: "CFDI",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows receive NULL; decimal(18,2) stores two decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "MontoRetenido",
                table: "CFDI",
                type: "decimal(18,2)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; values stored in this column are lost.
            migrationBuilder.DropColumn(
                name: "EsRetencion",
                table: "CFDI");

            // Drops the second column added by Up, losing its amounts.
            migrationBuilder.DropColumn(
                name: "MontoRetenido",
                table: "CFDI");
        }
    }
}
