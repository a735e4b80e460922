/*
 * Moves the database schema forward (Up) or back (Down) for a set of per-company records: linked
 * accounting databases, accounting revalidation runs, company deletion requests and a log of
 * finished deletions. Up adds two columns to RespaldosManuales, creates four tables with identity
 * keys starting at 1 and stepping by 1, adds their indexes and then runs extra raw SQL held in
 * IndiceEmpresasAdd.SqlCrear. Down reverses this by dropping the four tables, one index on
 * Empresas and the two added columns. The attributes tie the migration to AppDbContext, so EF Core
 * applies it only through that context.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261203170418_AgregarBasesContablesEmpresa")]
    public partial class AgregarBasesContablesEmpresa : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in RespaldosManuales keep NULL and the
            // column accepts at most 200 characters.
            migrationBuilder.AddColumn<string>(
                name: "Motivo",
                table: "RespaldosManuales",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: true);

            // A NOT NULL column cannot be added to a table that already has rows unless a value is
            // supplied, so defaultValue false fills every existing backup row.
            migrationBuilder.AddColumn<bool>(
                name: "ExentoDeLimpieza",
                table: "RespaldosManuales",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // No foreign key to Empresas is declared here, so a row is not deleted with its
            // company and keeps working after the company row is gone. It stores Rfc and
            // RazonSocial itself rather than reading them from Empresas.
            migrationBuilder.CreateTable(
                name: "EliminacionesEmpresa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Rfc = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    RazonSocial = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                    EliminadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PorUsuarioId = table.Column<int>(type: "int", nullable: false),
                    ArchivoRespaldo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Detalle = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EliminacionesEmpresa", x => x.Id);
                });

            // EmpresaId is a plain int with no foreign key, so a request row can outlive the
            // company it names. RespaldoManualId and TerminadaUtc are nullable, so a request can
            // exist before it has a backup or has finished.
            migrationBuilder.CreateTable(
                name: "SolicitudesEliminacionEmpresa",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Rfc = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    SolicitadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SolicitadaPorUsuarioId = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Mensaje = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RespaldoManualId = table.Column<int>(type: "int", nullable: true),
                    TerminadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EmpresaActivaAntes = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SolicitudesEliminacionEmpresa", x => x.Id);
                });

            // Each row links a company to an accounting database named by Alias. The database
            // identifier and RFC are stored as "Registrado" and "Visto" columns, so both values
            // can be kept side by side.
            migrationBuilder.CreateTable(
                name: "EmpresasBasesContables",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Alias = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    GuidDslRegistrado = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    RfcRegistrado = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: true),
                    EsDelAdd = table.Column<bool>(type: "bit", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    LigadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LigadaPorUsuarioId = table.Column<int>(type: "int", nullable: true),
                    UltimaRevisionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    GuidDslVisto = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmpresasBasesContables", x => x.Id);
                    // With cascade delete, removing an Empresas row also removes every base link
                    // of that company, unlike the two deletion tables above.
                    table.ForeignKey(
                        name: "FK_EmpresasBasesContables_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one revalidation run per row. IniciadaUtc and TerminadaUtc stay null until the
            // run starts and ends. The six counter columns are NOT NULL with no default, which is
            // allowed here only because the table is new and empty.
            migrationBuilder.CreateTable(
                name: "RevalidacionesContables",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Motivo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SolicitadaPorUsuarioId = table.Column<int>(type: "int", nullable: true),
                    SolicitadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IniciadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TerminadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RepetirAlTerminar = table.Column<bool>(type: "bit", nullable: false),
                    CfdiRevisados = table.Column<int>(type: "int", nullable: false),
                    CfdiYaEstaban = table.Column<int>(type: "int", nullable: false),
                    CfdiPorSubir = table.Column<int>(type: "int", nullable: false),
                    RetencionesRevisadas = table.Column<int>(type: "int", nullable: false),
                    RetencionesYaEstaban = table.Column<int>(type: "int", nullable: false),
                    RetencionesPorSubir = table.Column<int>(type: "int", nullable: false),
                    Avisos = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Error = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RevalidacionesContables", x => x.Id);
                    // This also cascades, so a company's revalidation history goes when the
                    // company row is deleted.
                    table.ForeignKey(
                        name: "FK_RevalidacionesContables_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Alias is unique across the whole table, not per company, so one alias can be linked
            // to only one company at a time.
            migrationBuilder.CreateIndex(
                name: "IX_EmpresasBasesContables_Alias",
                table: "EmpresasBasesContables",
                column: "Alias",
                unique: true);

            // The filter makes uniqueness apply only to rows with EsDelAdd = 1. For example,
            // company 7 may have any number of rows with EsDelAdd = 0 plus one row with EsDelAdd =
            // 1. A second insert for company 7 with EsDelAdd = 1 fails.
            migrationBuilder.CreateIndex(
                name: "IX_EmpresasBasesContables_EmpresaId",
                table: "EmpresasBasesContables",
                column: "EmpresaId",
                unique: true,
                filter: "[EsDelAdd] = 1");

            // This index is not unique, so a company can have many revalidation rows. It serves
            // lookups and cascade deletes by EmpresaId.
            migrationBuilder.CreateIndex(
                name: "IX_RevalidacionesContables_EmpresaId",
                table: "RevalidacionesContables",
                column: "EmpresaId");

            // Índice único de ADD por empresa; si ya hay duplicados no se crea (Program lo avisa).
            migrationBuilder.Sql(IndiceEmpresasAdd.SqlCrear);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // None of the four tables references the others, so the order of these drops does not
            // matter. Dropping each table also removes its own indexes and foreign keys.
            migrationBuilder.DropTable(
                name: "EliminacionesEmpresa");

            migrationBuilder.DropTable(
                name: "EmpresasBasesContables");

            migrationBuilder.DropTable(
                name: "RevalidacionesContables");

            migrationBuilder.DropTable(
                name: "SolicitudesEliminacionEmpresa");

            // IF EXISTS: este índice podría ya no existir si la tabla Empresas fue recreada
            // en EF design-time y EF “olvidó” crearlo. IF EXISTS lo hace idempotente.
            migrationBuilder.Sql("DROP INDEX IF EXISTS [IX_Empresas_GuidEmpresaDalriren] ON [Empresas]");

            // The columns are dropped after the tables. Any values stored in Motivo and
            // ExentoDeLimpieza are lost when rolling back.
            migrationBuilder.DropColumn(
                name: "ExentoDeLimpieza",
                table: "RespaldosManuales");

            migrationBuilder.DropColumn(
                name: "Motivo",
                table: "RespaldosManuales");
        }
    }
}
