/*
 * Adds a nullable NoDisponibleUtc column to ArchivosAlmacen and creates FaltantesAlmacenEmpresa,
 * which holds one counter row per company. Down removes both in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <summary>
    /// Conteo por empresa de los PDF que faltan en el almacén, y la marca del archivo que ya no se
    /// puede recuperar.
    /// </summary>
    public partial class AgregarRecuperacionPdf : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing rows start with null.
            migrationBuilder.AddColumn<DateTime>(
                name: "NoDisponibleUtc",
                table: "ArchivosAlmacen",
                type: "datetime2",
                nullable: true);

            // Deleting a company cascades to its counter row.
            migrationBuilder.CreateTable(
                name: "FaltantesAlmacenEmpresa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Faltantes = table.Column<int>(type: "int", nullable: false),
                    RevisadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FaltantesAlmacenEmpresa", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FaltantesAlmacenEmpresa_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique on EmpresaId: a second counter row for the same company is refused, so the
            // count must be updated in place.
            migrationBuilder.CreateIndex(
                name: "IX_FaltantesAlmacenEmpresa_EmpresaId",
                table: "FaltantesAlmacenEmpresa",
                column: "EmpresaId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table first and the column last, reversing Up; both lose their data.
            migrationBuilder.DropTable(
                name: "FaltantesAlmacenEmpresa");

            migrationBuilder.DropColumn(
                name: "NoDisponibleUtc",
                table: "ArchivosAlmacen");
        }
    }
}
