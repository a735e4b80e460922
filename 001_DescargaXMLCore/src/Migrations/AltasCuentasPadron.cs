using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261202054126_AltasCuentasPadron")]
    public partial class AltasCuentasPadron : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "GeneracionesAltas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    FechaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Base = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Paso = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GeneracionesAltas", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GeneracionesAltas_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "GeneracionesAltasCodigos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GeneracionAltasId = table.Column<int>(type: "int", nullable: false),
                    Rfc = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    TipoCodigo = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Codigo = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    CuentaNueva = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GeneracionesAltasCodigos", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GeneracionesAltasCodigos_GeneracionesAltas_GeneracionAltasId",
                        column: x => x.GeneracionAltasId,
                        principalTable: "GeneracionesAltas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesAltas_EmpresaId_Base_FechaUtc",
                table: "GeneracionesAltas",
                columns: new[] { "EmpresaId", "Base", "FechaUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesAltasCodigos_GeneracionAltasId",
                table: "GeneracionesAltasCodigos",
                column: "GeneracionAltasId");

            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesAltasCodigos_Rfc",
                table: "GeneracionesAltasCodigos",
                column: "Rfc");

            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesAltasCodigos_TipoCodigo_Codigo",
                table: "GeneracionesAltasCodigos",
                columns: new[] { "TipoCodigo", "Codigo" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "GeneracionesAltasCodigos");

            migrationBuilder.DropTable(
                name: "GeneracionesAltas");
        }
    }
}
