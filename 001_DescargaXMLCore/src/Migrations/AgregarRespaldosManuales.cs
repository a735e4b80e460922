using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof( DescargaXML.Core.Datos.AppDbContext))]
    [Migration("20261106155935_AgregarRespaldosManuales")]
    public partial class AgregarRespaldosManuales : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "RespaldosManuales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    SolicitadoPor = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    SolicitadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IncluyeAlmacen = table.Column<bool>(type: "bit", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    JobId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Paso = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Error = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ArchivoBase = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    TamanoBase = table.Column<long>(type: "bigint", nullable: true),
                    ArchivoAlmacen = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    TamanoAlmacen = table.Column<long>(type: "bigint", nullable: true),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RespaldosManuales", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_RespaldosManuales_SolicitadoUtc",
                table: "RespaldosManuales",
                column: "SolicitadoUtc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "RespaldosManuales");
        }
    }
}
