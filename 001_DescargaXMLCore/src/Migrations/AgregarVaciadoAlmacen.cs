using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261030190401_AgregarVaciadoAlmacen")]
    public partial class AgregarVaciadoAlmacen : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "VaciadoTerminadoUtc",
                table: "EstadoMigracionAlmacen",
                type: "datetime2",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "EmpresaFirmas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    PeriodoClave = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmpresaFirmas", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "FallasVaciadoAlmacen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    IdOrigen = table.Column<int>(type: "int", nullable: true),
                    TablaOrigen = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    RutaRelativa = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    EmpresaId = table.Column<int>(type: "int", nullable: true),
                    Carpeta = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Motivo = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    IntentoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FallasVaciadoAlmacen", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ReportesFinalizados",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PeriodoClave = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportesFinalizados", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_FallasVaciadoAlmacen_RutaRelativa",
                table: "FallasVaciadoAlmacen",
                column: "RutaRelativa",
                unique: true,
                filter: "[RutaRelativa] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_FallasVaciadoAlmacen_TablaOrigen_IdOrigen",
                table: "FallasVaciadoAlmacen",
                columns: new[] { "TablaOrigen", "IdOrigen" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ReportesFinalizados");

            migrationBuilder.DropTable(
                name: "FallasVaciadoAlmacen");

            migrationBuilder.DropTable(
                name: "EmpresaFirmas");

            migrationBuilder.DropColumn(
                name: "VaciadoTerminadoUtc",
                table: "EstadoMigracionAlmacen");
        }
    }
}
