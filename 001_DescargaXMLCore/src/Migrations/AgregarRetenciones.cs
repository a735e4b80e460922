/*
 * Creates two SQL Server tables, LotesRetenciones and RetencionesDescargadas, and adds a
 * LoteRetencionesId column to Logs. Up first adds the Logs column, then creates both tables, each
 * with a foreign key to Empresas, and then adds their indexes. Down drops both tables and then the
 * Logs column. EF Core records the migration by the id in the Migration attribute, and the
 * DbContext attribute ties it to AppDbContext.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261024041957_AgregarRetenciones")]
public partial class AgregarRetenciones : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so existing Logs rows need no value and are left with NULL when
        // the column is added.
        migrationBuilder.AddColumn<int>(
            name: "LoteRetencionesId",
            table: "Logs",
            type: "int",
            nullable: true);

        // The identity annotation "1, 1" means seed 1 and step 1, so the first batch row gets Id 1
        // and the next gets 2. IdsPaquetesSat is nvarchar(max) and so has no length cap. The other
        // strings have caps that SQL Server enforces on insert: for example, a 4001-character
        // UltimoError is rejected.
        migrationBuilder.CreateTable(
            name: "LotesRetenciones",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpresaId = table.Column<int>(type: "int", nullable: false),
                Tipo = table.Column<int>(type: "int", nullable: false),
                FechaInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                FiltroEstadoComprobante = table.Column<int>(type: "int", nullable: false),
                IdSolicitudSat = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                IdsPaquetesSat = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Estado = table.Column<int>(type: "int", nullable: false),
                Origen = table.Column<int>(type: "int", nullable: false),
                UltimoError = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_LotesRetenciones", x => x.Id);
                // No onDelete is given, so the migration builder's default of NoAction applies.
                // Deleting an Empresa that still has batch rows fails with a constraint error.
                table.ForeignKey(
                    name: "FK_LotesRetenciones_Empresas_EmpresaId",
                    column: x => x.EmpresaId,
                    principalTable: "Empresas",
                    principalColumn: "Id");
            });

        // Each money column is decimal(18,6), which holds 12 digits before the point and 6 after,
        // so 999999999999.999999 is the largest value it stores. The string columns RfcEmisor,
        // RfcReceptor, CveRetenc, Complementos and RutaArchivo are required, so inserts without
        // them fail.
        migrationBuilder.CreateTable(
            name: "RetencionesDescargadas",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpresaId = table.Column<int>(type: "int", nullable: false),
                LoteRetencionesId = table.Column<int>(type: "int", nullable: true),
                Uuid = table.Column<string>(type: "nvarchar(36)", maxLength: 36, nullable: false),
                Tipo = table.Column<int>(type: "int", nullable: false),
                RfcEmisor = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                NombreEmisor = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                RfcReceptor = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                NombreReceptor = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                NumRegIdTribReceptor = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                FechaExpedicion = table.Column<DateTime>(type: "datetime2", nullable: false),
                Ejercicio = table.Column<int>(type: "int", nullable: false),
                MesInicial = table.Column<int>(type: "int", nullable: false),
                MesFinal = table.Column<int>(type: "int", nullable: false),
                CveRetenc = table.Column<string>(type: "nvarchar(5)", maxLength: 5, nullable: false),
                DescRetenc = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                MontoTotalOperacion = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                MontoTotalGravado = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                MontoTotalExento = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                MontoTotalRetenido = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                Complementos = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                EsCancelada = table.Column<bool>(type: "bit", nullable: false),
                FechaDeteccionCancelacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                EstadoCarga = table.Column<int>(type: "int", nullable: false),
                GuidDocumentAdd = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                CargadoAddUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                Intentos = table.Column<int>(type: "int", nullable: false),
                UltimoError = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                RutaArchivo = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RetencionesDescargadas", x => x.Id);
                // With Restrict, an Empresa that has downloaded rows cannot be deleted until those
                // rows are removed.
                table.ForeignKey(
                    name: "FK_RetencionesDescargadas_Empresas_EmpresaId",
                    column: x => x.EmpresaId,
                    principalTable: "Empresas",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Because EmpresaId is the leading column, this index serves lookups by company alone as
        // well as by company plus Estado.
        migrationBuilder.CreateIndex(
            name: "IX_LotesRetenciones_EmpresaId_Estado",
            table: "LotesRetenciones",
            columns: new[] { "EmpresaId", "Estado" });

        // The index is ordered by company and then by FechaExpedicion. A query that filters on one
        // EmpresaId and a date range can therefore read one contiguous slice of it.
        migrationBuilder.CreateIndex(
            name: "IX_RetencionesDescargadas_EmpresaId_FechaExpedicion",
            table: "RetencionesDescargadas",
            columns: new[] { "EmpresaId", "FechaExpedicion" });

        // Uniqueness holds per company. The same Uuid can be stored under two different EmpresaId
        // values, but a second insert of a Uuid for the same company raises a unique-key
        // violation.
        migrationBuilder.CreateIndex(
            name: "IX_RetencionesDescargadas_EmpresaId_Uuid",
            table: "RetencionesDescargadas",
            columns: new[] { "EmpresaId", "Uuid" },
            unique: true);
    }

    /// <summary>
    /// Down undoes Up. Dropping the tables deletes every stored batch and downloaded row.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // None of the foreign keys created in Up link these two tables to each other, so dropping
        // them in this order raises no constraint error. Empresas is left untouched.
        migrationBuilder.DropTable(
            name: "LotesRetenciones");

        migrationBuilder.DropTable(
            name: "RetencionesDescargadas");

        // The Logs column is removed last, and any batch ids stored in it are lost.
        migrationBuilder.DropColumn(
            name: "LoteRetencionesId",
            table: "Logs");
    }
}
