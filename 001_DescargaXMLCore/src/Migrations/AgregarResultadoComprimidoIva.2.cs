/*
 * EF Core migration tied to AppDbContext that adds a nullable binary column ResultadoComprimido to
 * ExportacionIva on Up and removes it on Down.
 */
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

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
            // Nullable, so existing rows need no value; varbinary(max) lifts the 8000-byte cap of
            // a sized varbinary.
            migrationBuilder.AddColumn<byte[]>(
                name: "ResultadoComprimido",
                table: "ExportacionIva",
                type: "varbinary(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any bytes already stored in it.
            migrationBuilder.DropColumn(
                name: "ResultadoComprimido",
                table: "ExportacionIva");
        }
    }
}
