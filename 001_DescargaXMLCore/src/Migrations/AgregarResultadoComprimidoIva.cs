/*
 * Entity Framework Core migration for AppDbContext that adds a nullable binary column,
 * ResultadoComprimido, to the DeterminacionesIva table on Up and drops it again on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DescargaXML.Core.Datos;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261030051227_AgregarResultadoComprimidoIva")]
    public partial class AgregarResultadoComprimidoIva : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so rows already in the table need no value; varbinary(max) sets no fixed
            // length on the stored bytes.
            migrationBuilder.AddColumn<byte[]>(
                name: "ResultadoComprimido",
                table: "DeterminacionesIva",
                type: "varbinary(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting deletes every value stored in this column.
            migrationBuilder.DropColumn(
                name: "ResultadoComprimido",
                table: "DeterminacionesIva");
        }
    }
}
