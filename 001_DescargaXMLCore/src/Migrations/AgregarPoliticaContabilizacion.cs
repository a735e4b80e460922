using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />

    [DbContext(typeof(AppDbContext))]
    [Migration("20261206162233_AgregarPoliticaContabilizacion")]
    public partial class AgregarPoliticaContabilizacion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "PoliticaContabilizacion",
                table: "Empresas",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PoliticaContabilizacion",
                table: "Empresas");
        }
    }
}
