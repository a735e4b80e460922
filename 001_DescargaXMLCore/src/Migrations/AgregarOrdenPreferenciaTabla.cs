using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(Datos.AppDbContext))]
    [Migration("20261115225605_AgregarOrdenPreferenciaTabla")]
    public partial class AgregarOrdenPreferenciaTabla : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Orden",
                table: "PreferenciasTabla",
                type: "nvarchar(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "OrdenDesc",
                table: "PreferenciasTabla",
                type: "bit",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Orden",
                table: "PreferenciasTabla");

            migrationBuilder.DropColumn(
                name: "OrdenDesc",
                table: "PreferenciasTabla");
        }
    }
}
