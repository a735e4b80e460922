/*
 * Entity Framework Core migration that adds two SQL Server tables: a parent table of RFC-keyed
 * third parties that belong to a row in Empresas, and a child table of operation rows for each
 * third party. Up creates the parent before the child because the child's foreign key needs its
 * principal table to exist, then adds one unique index to each table. Down undoes this in reverse
 * order, child first.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarTercerosDiot : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The identity annotation "1, 1" numbers Id from 1 upward by 1. Rfc and
            // EfectosFiscales are required, while Region and the foreign-party columns
            // (NumIdFiscal, NombreExtranjero, Pais, Jurisdiccion) may be null.
            migrationBuilder.CreateTable(
                name: "TercerosDiot",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Rfc = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Region = table.Column<int>(type: "int", nullable: true),
                    NumIdFiscal = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    NombreExtranjero = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    Pais = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    Jurisdiccion = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    EfectosFiscales = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the key that the child table's TerceroDiotId points at.
                    table.PrimaryKey("PK_TercerosDiot", x => x.Id);
                    // Restrict makes deleting an Empresas row fail while any third party still
                    // references it, so those rows must be removed first.
                    table.ForeignKey(
                        name: "FK_TercerosDiot_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table is created second because its foreign key targets TercerosDiot.
            migrationBuilder.CreateTable(
                name: "OperacionesTerceroDiot",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TerceroDiotId = table.Column<int>(type: "int", nullable: false),
                    RegimenFiscal = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    TipoOperacion = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OperacionesTerceroDiot", x => x.Id);
                    // Cascade means deleting a third party also deletes all of its operation rows.
                    table.ForeignKey(
                        name: "FK_OperacionesTerceroDiot_TercerosDiot_TerceroDiotId",
                        column: x => x.TerceroDiotId,
                        principalTable: "TercerosDiot",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A third party can hold at most one row per RegimenFiscal value. For example, a
            // second row with TerceroDiotId 5 and the same RegimenFiscal is rejected. The leading
            // TerceroDiotId column also serves lookups by the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_OperacionesTerceroDiot_TerceroDiotId_RegimenFiscal",
                table: "OperacionesTerceroDiot",
                columns: new[] { "TerceroDiotId", "RegimenFiscal" },
                unique: true);

            // The same Rfc may appear under different EmpresaId values, but only once within one
            // company.
            migrationBuilder.CreateIndex(
                name: "IX_TercerosDiot_EmpresaId_Rfc",
                table: "TercerosDiot",
                columns: new[] { "EmpresaId", "Rfc" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The child table is dropped first, because its foreign key to TercerosDiot would
            // otherwise block that drop.
            migrationBuilder.DropTable(
                name: "OperacionesTerceroDiot");

            // Empresas is left untouched, so only this migration's own tables are removed.
            migrationBuilder.DropTable(
                name: "TercerosDiot");
        }
    }
}
