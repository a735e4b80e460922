/*
 * Creates the tables for bank reconciliations and policy-generation records, then reverses that in
 * Down. Up builds four tables, ConciliacionesBancarias, MovimientosConciliacion,
 * GeneracionesPolizas and GeneracionesPolizasCfdi, with their indexes and foreign keys; each
 * foreign key cascades on delete. The Empresas table must already exist, because both
 * GeneracionesPolizas and ConciliacionesBancarias reference it. Down drops the four tables so that
 * each child table goes before the table it references.
 */
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261205191047_AgregarContabilizacionIa")]
    public partial class AgregarContabilizacionIa : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The reconciliation header table has no foreign key in its constraints block; its
            // link to Empresas is added at the end of Up. Both balances are decimal(18,2), so SQL
            // Server rounds them to two decimals, for example 1234.567 becomes 1234.57.
            migrationBuilder.CreateTable(
                name: "ConciliacionesBancarias",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Anio = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    SaldoInicial = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SaldoFinal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Base = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    CodigoCuenta = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    FechaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConciliacionesBancarias", x => x.Id);
                });

            // Holds the movement lines of one reconciliation. Fecha is a SQL date column, so any
            // time part is not stored. Uuids and IdPoliza may be null, and IdPoliza gets no
            // foreign key here.
            migrationBuilder.CreateTable(
                name: "MovimientosConciliacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ConciliacionId = table.Column<int>(type: "int", nullable: false),
                    Renglon = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateTime>(type: "date", nullable: false),
                    EsCargo = table.Column<bool>(type: "bit", nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Uuids = table.Column<string>(type: "nvarchar(190)", maxLength: 190, nullable: true),
                    IdPoliza = table.Column<int>(type: "int", nullable: true),
                    Descripcion = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MovimientosConciliacion", x => x.Id);
                    // With cascade, deleting a reconciliation also deletes all of its movement
                    // lines.
                    table.ForeignKey(
                        name: "FK_MovimientosConciliacion_ConciliacionesBancarias_ConciliacionId",
                        column: x => x.ConciliacionId,
                        principalTable: "ConciliacionesBancarias",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one row per generation run, with the counts Polizas and Rechazadas stored as
            // plain integers. Its cascading key to Empresas means that deleting a company removes
            // that company's runs. Through the next table's cascade, their CFDI rows go as well.
            migrationBuilder.CreateTable(
                name: "GeneracionesPolizas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    FechaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Base = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Polizas = table.Column<int>(type: "int", nullable: false),
                    Rechazadas = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GeneracionesPolizas", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GeneracionesPolizas_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Uuid is limited to 36 characters, which is the length of a hyphenated GUID in text
            // form.
            migrationBuilder.CreateTable(
                name: "GeneracionesPolizasCfdi",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GeneracionId = table.Column<int>(type: "int", nullable: false),
                    Uuid = table.Column<string>(type: "nvarchar(36)", maxLength: 36, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GeneracionesPolizasCfdi", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GeneracionesPolizasCfdi_GeneracionesPolizas_GeneracionId",
                        column: x => x.GeneracionId,
                        principalTable: "GeneracionesPolizas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Being unique, this index allows at most one reconciliation per company, base,
            // account, year and month, so inserting a second row with the same five values fails.
            // Because EmpresaId is its leading column, it also serves lookups by company, and no
            // separate EmpresaId index is created for this table.
            migrationBuilder.CreateIndex(
                name: "IX_ConciliacionesBancarias_EmpresaId_Base_CodigoCuenta_Anio_Mes",
                table: "ConciliacionesBancarias",
                columns: new[] { "EmpresaId", "Base", "CodigoCuenta", "Anio", "Mes" },
                unique: true);

            // This index is not unique, so one company may have several runs with the same
            // timestamp.
            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesPolizas_EmpresaId_FechaUtc",
                table: "GeneracionesPolizas",
                columns: new[] { "EmpresaId", "FechaUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesPolizasCfdi_GeneracionId",
                table: "GeneracionesPolizasCfdi",
                column: "GeneracionId");

            // This index is not unique, so the same UUID may be recorded under more than one
            // generation run.
            migrationBuilder.CreateIndex(
                name: "IX_GeneracionesPolizasCfdi_Uuid",
                table: "GeneracionesPolizasCfdi",
                column: "Uuid");

            // Indexes the foreign key column, so finding or cascading the movements of one
            // reconciliation does not need a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_MovimientosConciliacion_ConciliacionId",
                table: "MovimientosConciliacion",
                column: "ConciliacionId");

            // This key is added after all tables exist instead of inline, and it is the only key
            // created this way. Since the table is new and empty, no existing rows can violate it.
            // Deleting a company cascades to its reconciliations and from there to their
            // movements.
            migrationBuilder.AddForeignKey(
                name: "FK_ConciliacionesBancarias_Empresas_EmpresaId",
                table: "ConciliacionesBancarias",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drop order matters, because SQL Server refuses to drop a table that another
            // table's foreign key still references. Child tables therefore go first. The Empresas
            // key on ConciliacionesBancarias is removed together with that table.
            migrationBuilder.DropTable(
                name: "GeneracionesPolizasCfdi");

            migrationBuilder.DropTable(
                name: "MovimientosConciliacion");

            migrationBuilder.DropTable(
                name: "GeneracionesPolizas");

            migrationBuilder.DropTable(
                name: "ConciliacionesBancarias");
        }
    }
}
