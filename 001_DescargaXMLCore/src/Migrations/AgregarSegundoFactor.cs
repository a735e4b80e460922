using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261107160529_AgregarSegundoFactor")]
    public partial class AgregarSegundoFactor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "SegundoFactorActivo",
                table: "Usuarios",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "ExigirSegundoFactor",
                table: "Usuarios",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SecretoTotp",
                table: "Usuarios",
                type: "nvarchar(512)",
                maxLength: 512,
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "UltimoPasoTotp",
                table: "Usuarios",
                type: "bigint",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "CodigosRecuperacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    Hash = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    UsadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CodigosRecuperacion", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_CodigosRecuperacion_UsuarioId",
                table: "CodigosRecuperacion",
                column: "UsuarioId");

            migrationBuilder.AddForeignKey(
                name: "FK_CodigosRecuperacion_Usuarios_UsuarioId",
                table: "CodigosRecuperacion",
                column: "UsuarioId",
                principalTable: "Usuarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_CodigosRecuperacion_Usuarios_UsuarioId",
                table: "CodigosRecuperacion");

            migrationBuilder.DropTable(
                name: "CodigosRecuperacion");

            migrationBuilder.DropColumn(
                name: "SegundoFactorActivo",
                table: "Usuarios");

            migrationBuilder.DropColumn(
                name: "ExigirSegundoFactor",
                table: "Usuarios");

            migrationBuilder.DropColumn(
                name: "SecretoTotp",
                table: "Usuarios");

            migrationBuilder.DropColumn(
                name: "UltimoPasoTotp",
                table: "Usuarios");
        }
    }
}
