using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261106055121_AgregarPrimeraDescargaPortal")]
    public partial class AgregarPrimeraDescargaPortal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "PrimeraDescargaPortal",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    TipoDocumento = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: true),
                    EjercicioDesde = table.Column<int>(type: "int", nullable: true),
                    PeriodoDesde = table.Column<int>(type: "int", nullable: true),
                    PeriodoHasta = table.Column<int>(type: "int", nullable: true),
                    Orden = table.Column<int>(type: "int", nullable: false),
                    Dia = table.Column<DateOnly>(type: "date", nullable: false),
                    Estado = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    IntentoPortalSatId = table.Column<int>(type: "int", nullable: true),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreadoPorId = table.Column<int>(type: "int", nullable: true),
                    Origen = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false, defaultValue: "Alta")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrimeraDescargaPortal", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PrimeraDescargaPortal_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PrimeraDescargaPortal_IntentosPortalSat_IntentoPortalSatId",
                        column: x => x.IntentoPortalSatId,
                        principalTable: "IntentosPortalSat",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_PrimeraDescargaPortal_EmpresaId_Estado",
                table: "PrimeraDescargaPortal",
                columns: new[] { "EmpresaId", "Estado" });

            migrationBuilder.CreateIndex(
                name: "IX_PrimeraDescargaPortal_IntentoPortalSatId",
                table: "PrimeraDescargaPortal",
                column: "IntentoPortalSatId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PrimeraDescargaPortal");
        }
    }
}
