/*
 * Adds per-line storage for downloaded CFDI records to a SQL Server schema through Entity
 * Framework Core. Up adds a flag column to Cfdis, creates CfdiConceptos and its child table
 * CfdiConceptoImpuestos, indexes their key columns and then links the tables with cascading
 * foreign keys. Down reverses this in dependency order. Foreign keys are added only after both
 * tables exist, so the child table can be created first without a missing reference.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarConceptosCfdi : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default is required. Every row already in Cfdis
            // gets false when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "LecturaFiscalV15",
                table: "Cfdis",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Each row holds one tax entry for a concept. It is created with only a primary key.
            // The link to CfdiConceptos is added at the end of Up, once that table exists.
            migrationBuilder.CreateTable(
                name: "CfdiConceptoImpuestos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiConceptoId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false),
                    Impuesto = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    TipoFactor = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    TasaOCuota = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    Base = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    Importe = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true)
                },
                constraints: table =>
                {
                    // The "1, 1" identity annotation makes SQL Server assign Id from 1 upward in
                    // steps of 1, so inserts must not supply it.
                    table.PrimaryKey("PK_CfdiConceptoImpuestos", x => x.Id);
                });

            // decimal(18,6) leaves 12 digits before the point and 6 after. The largest value it
            // stores is 999999999999.999999.
            migrationBuilder.CreateTable(
                name: "CfdiConceptos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiDescargadoId = table.Column<int>(type: "int", nullable: false),
                    NumConcepto = table.Column<int>(type: "int", nullable: false),
                    ClaveProdServ = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: true),
                    NoIdentificacion = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Cantidad = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                    ClaveUnidad = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    Unidad = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    ObjetoImp = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    Descripcion = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    ValorUnitario = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                    Descuento = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    IvaTrasladado = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    IepsTrasladado = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    IsrRetenido = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    IvaRetenido = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true)
                },
                constraints: table =>
                {
                    // Besides Id, Cantidad, ValorUnitario, Importe and Descripcion are the only
                    // non-null columns, so an insert must set them. The four tax totals and
                    // Descuento may be left null.
                    table.PrimaryKey("PK_CfdiConceptos", x => x.Id);
                });

            // SQL Server does not index foreign key columns automatically. This index serves
            // lookups of a concept's taxes and the cascade deletes below.
            migrationBuilder.CreateIndex(
                name: "IX_CfdiConceptoImpuestos_CfdiConceptoId",
                table: "CfdiConceptoImpuestos",
                column: "CfdiConceptoId");

            migrationBuilder.CreateIndex(
                name: "IX_CfdiConceptos_CfdiDescargadoId",
                table: "CfdiConceptos",
                column: "CfdiDescargadoId");

            // ClaveProdServ is nullable, and this index is not unique. Many concepts can share a
            // key or have none.
            migrationBuilder.CreateIndex(
                name: "IX_CfdiConceptos_ClaveProdServ",
                table: "CfdiConceptos",
                column: "ClaveProdServ");

            // Deleting a concept also deletes its tax rows.
            migrationBuilder.AddForeignKey(
                name: "FK_CfdiConceptoImpuestos_CfdiConceptos_CfdiConceptoId",
                table: "CfdiConceptoImpuestos",
                column: "CfdiConceptoId",
                principalTable: "CfdiConceptos",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // This cascade chains with the one above. Deleting a Cfdis row removes its concepts,
            // and those remove their taxes.
            migrationBuilder.AddForeignKey(
                name: "FK_CfdiConceptos_Cfdis_CfdiDescargadoId",
                table: "CfdiConceptos",
                column: "CfdiDescargadoId",
                principalTable: "Cfdis",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The concept taxes reference CfdiConceptos, so their table goes first.
            migrationBuilder.DropTable(
                name: "CfdiConceptoImpuestos");

            // Dropping the table also removes its indexes and its foreign key to Cfdis, so they
            // need no separate drop calls.
            migrationBuilder.DropTable(
                name: "CfdiConceptos");

            // The flag values are lost. Running Up again restores the column with every value
            // false.
            migrationBuilder.DropColumn(
                name: "LecturaFiscalV15",
                table: "Cfdis");
        }
    }
}
