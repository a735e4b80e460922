using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261028005651_AgregarComunicadosBuzon")]
public partial class AgregarComunicadosBuzon : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "ComunicadosBuzon",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpresaId = table.Column<int>(type: "int", nullable: false),
                IdComunicado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Tipo = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                Asunto = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                Cuerpo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                LeidoEnSat = table.Column<bool>(type: "bit", nullable: false),
                GeneraPendiente = table.Column<bool>(type: "bit", nullable: false),
                DetectadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ComunicadosBuzon", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ComunicadosBuzon_EmpresaId_IdComunicado",
            table: "ComunicadosBuzon",
            columns: new[] { "EmpresaId", "IdComunicado" },
            unique: true);

        migrationBuilder.AddForeignKey(
            name: "FK_ComunicadosBuzon_Empresas_EmpresaId",
            table: "ComunicadosBuzon",
            column: "EmpresaId",
            principalTable: "Empresas",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropForeignKey(
            name: "FK_ComunicadosBuzon_Empresas_EmpresaId",
            table: "ComunicadosBuzon");

        migrationBuilder.DropTable(
            name: "ComunicadosBuzon");
    }
}
