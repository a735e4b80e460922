using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115234519_AgregarPerfilFiscalEmpresa")]
    public partial class AgregarPerfilFiscalEmpresa : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "PerfilesFiscalesEmpresa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    NombreRepresentante = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    FechaConstitucion = table.Column<DateTime>(type: "date", nullable: true),
                    NumeroEscritura = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Notaria = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    RegistroEstatal = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ClaveInfonavit = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    CorreoContacto = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    TelefonoContacto = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    Notas = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ActualizadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PerfilesFiscalesEmpresa", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PerfilesFiscalesEmpresa_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_PerfilesFiscalesEmpresa_EmpresaId",
                table: "PerfilesFiscalesEmpresa",
                column: "EmpresaId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PerfilesFiscalesEmpresa");
        }
    }
}
