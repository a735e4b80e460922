/*
 * Extends the database schema with Entity Framework Core: Up adds two non-null bit flags to Cfdis,
 * creates three tables (two hanging off a Cfdis row, one off an Empresas row) and then adds their
 * indexes. Down undoes this by dropping the three tables, which also removes their foreign keys
 * and indexes, and then the two columns. The unique indexes allow at most one
 * DecisionesIvaPedimento row per Cfdis row and at most one ProveedoresImportacionDiot row per
 * Empresas row. Rolling back discards every value stored in the new tables and columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarPedimentosIva : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, the default of false is the value written into every
            // Cfdis row that already exists when the migration runs.
            migrationBuilder.AddColumn<bool>(
                name: "EsPedimento",
                table: "Cfdis",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Same pattern as EsPedimento, so existing rows read false after the upgrade.
            migrationBuilder.AddColumn<bool>(
                name: "LecturaFiscalV13",
                table: "Cfdis",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Holds numbered rows tied to one Cfdis row. Importe is nullable, so a row can exist
            // without an amount.
            migrationBuilder.CreateTable(
                name: "ConceptosPedimento",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiDescargadoId = table.Column<int>(type: "int", nullable: false),
                    NumConcepto = table.Column<int>(type: "int", nullable: false),
                    Pedimento = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Clase = table.Column<int>(type: "int", nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConceptosPedimento", x => x.Id);
                    // Cascade delete means removing a Cfdis row also removes its
                    // ConceptosPedimento rows, so these rows never block that delete.
                    table.ForeignKey(
                        name: "FK_ConceptosPedimento_Cfdis_CfdiDescargadoId",
                        column: x => x.CfdiDescargadoId,
                        principalTable: "Cfdis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Porcentaje is decimal(5,2), so it holds values up to 999.99 with two decimals: 16.00
            // fits, while 1000 overflows the column.
            migrationBuilder.CreateTable(
                name: "DecisionesIvaPedimento",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiId = table.Column<int>(type: "int", nullable: false),
                    AnioAplicacion = table.Column<int>(type: "int", nullable: true),
                    MesAplicacion = table.Column<int>(type: "int", nullable: true),
                    Destino = table.Column<int>(type: "int", nullable: true),
                    Porcentaje = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: true),
                    ConceptosExcluidos = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DecisionesIvaPedimento", x => x.Id);
                    // Cascades like ConceptosPedimento, so a decision disappears together with its
                    // Cfdis row.
                    table.ForeignKey(
                        name: "FK_DecisionesIvaPedimento_Cfdis_CfdiId",
                        column: x => x.CfdiId,
                        principalTable: "Cfdis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProveedoresImportacionDiot",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    NumIdFiscal = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    Nombre = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    Pais = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    Jurisdiccion = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    EfectosFiscales = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProveedoresImportacionDiot", x => x.Id);
                    // Restrict means deleting an Empresas row fails while a
                    // ProveedoresImportacionDiot row still points at it. That row must be deleted
                    // first.
                    table.ForeignKey(
                        name: "FK_ProveedoresImportacionDiot_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The composite unique key lets a NumConcepto repeat across different Cfdis rows but
            // not within one. For example, (7,1) and (8,1) are both accepted, but a second (7,1)
            // is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_ConceptosPedimento_CfdiDescargadoId_NumConcepto",
                table: "ConceptosPedimento",
                columns: new[] { "CfdiDescargadoId", "NumConcepto" },
                unique: true);

            // Non-unique and built on nullable columns, so many decisions may share a year and
            // month, and rows with no period are still indexed.
            migrationBuilder.CreateIndex(
                name: "IX_DecisionesIvaPedimento_AnioAplicacion_MesAplicacion",
                table: "DecisionesIvaPedimento",
                columns: new[] { "AnioAplicacion", "MesAplicacion" });

            // Uniqueness on CfdiId makes the relation one-to-one, so inserting a second decision
            // for the same Cfdis row fails.
            migrationBuilder.CreateIndex(
                name: "IX_DecisionesIvaPedimento_CfdiId",
                table: "DecisionesIvaPedimento",
                column: "CfdiId",
                unique: true);

            // Likewise limits ProveedoresImportacionDiot to one row per Empresas row.
            migrationBuilder.CreateIndex(
                name: "IX_ProveedoresImportacionDiot_EmpresaId",
                table: "ProveedoresImportacionDiot",
                column: "EmpresaId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its foreign keys and indexes, so Down needs no separate
            // DropIndex or DropForeignKey calls.
            migrationBuilder.DropTable(
                name: "ConceptosPedimento");

            migrationBuilder.DropTable(
                name: "DecisionesIvaPedimento");

            migrationBuilder.DropTable(
                name: "ProveedoresImportacionDiot");

            // Dropping the flags loses their values. Reapplying Up brings the columns back with
            // false in every row.
            migrationBuilder.DropColumn(
                name: "EsPedimento",
                table: "Cfdis");

            migrationBuilder.DropColumn(
                name: "LecturaFiscalV13",
                table: "Cfdis");
        }
    }
}
