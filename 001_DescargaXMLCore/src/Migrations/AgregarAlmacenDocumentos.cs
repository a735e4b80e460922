/*
 * Gives PDF and other document files their own table, ArchivosAlmacen, and lets existing records
 * point at those rows. Up adds nullable int reference columns to six existing tables and makes
 * four Pdf columns accept NULL. It then creates ArchivosAlmacen and two bookkeeping tables,
 * EstadoMigracionAlmacen and FallasMigracionAlmacen, and builds their indexes. Foreign keys come
 * last because they target ArchivosAlmacen, which has to exist before any constraint can reference
 * it.
 */
#nullable disable

using System;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261030010442_AgregarAlmacenDocumentos")]
    public partial class AgregarAlmacenDocumentos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The new reference columns are nullable so the column can be added to tables that
            // already hold rows: every existing row starts as NULL, meaning no stored file yet,
            // and no default value has to be invented.
            migrationBuilder.AddColumn<int>(
                name: "ArchivoDetalleMensualId",
                table: "VisorNominaAnual",
                type: "int",
                nullable: true);

            // Only nullability changes here, since the type stays varbinary(max). Existing bytes
            // are kept, and a row may now hold a file reference in ArchivoId with no inline Pdf.
            // The same change is repeated for DocumentosDeclaracion, ConstanciasFiscales and
            // AcusesContabilidad.
            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "OpinionesCumplimiento",
                type: "varbinary(max)",
                nullable: true,
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)");

            migrationBuilder.AddColumn<int>(
                name: "ArchivoId",
                table: "OpinionesCumplimiento",
                type: "int",
                nullable: true);

            // NotificacionesBuzon gets three separate reference columns, ArchivoActoId,
            // ArchivoAcuseId and ArchivoAvisoId. Each one can point at a different ArchivosAlmacen
            // row, or be NULL on its own.
            migrationBuilder.AddColumn<int>(
                name: "ArchivoActoId",
                table: "NotificacionesBuzon",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ArchivoAcuseId",
                table: "NotificacionesBuzon",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ArchivoAvisoId",
                table: "NotificacionesBuzon",
                type: "int",
                nullable: true);

            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "DocumentosDeclaracion",
                type: "varbinary(max)",
                nullable: true,
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)");

            migrationBuilder.AddColumn<int>(
                name: "ArchivoId",
                table: "DocumentosDeclaracion",
                type: "int",
                nullable: true);

            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "ConstanciasFiscales",
                type: "varbinary(max)",
                nullable: true,
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)");

            migrationBuilder.AddColumn<int>(
                name: "ArchivoId",
                table: "ConstanciasFiscales",
                type: "int",
                nullable: true);

            // This is a setting rather than a file reference. It is nullable, so existing
            // ConfiguracionesJob rows get NULL and any code reading it has to handle the missing
            // value.
            migrationBuilder.AddColumn<int>(
                name: "MesesConservarPdf",
                table: "ConfiguracionesJob",
                type: "int",
                nullable: true);

            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "AcusesContabilidad",
                type: "varbinary(max)",
                nullable: true,
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)");

            migrationBuilder.AddColumn<int>(
                name: "ArchivoId",
                table: "AcusesContabilidad",
                type: "int",
                nullable: true);

            // Each row describes one stored file. Id is an identity column starting at 1 and
            // increasing by 1. HuellaSha256 is nchar(64), which fits a SHA-256 digest written as
            // 64 hex characters. Because the column is fixed-length, shorter values are padded
            // with spaces. TamanoBytes is a 32-bit int, so the largest size it can record is
            // 2,147,483,647 bytes.
            migrationBuilder.CreateTable(
                name: "ArchivosAlmacen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Carpeta = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false),
                    RutaRelativa = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    HuellaSha256 = table.Column<string>(type: "nchar(64)", fixedLength: true, maxLength: 64, nullable: false),
                    TamanoBytes = table.Column<int>(type: "int", nullable: false),
                    GuardadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    BorradoPorPlazoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ArchivosAlmacen", x => x.Id);
                    // This foreign key is created inside CreateTable, so the Empresas table must
                    // already exist. It is the only constraint on ArchivosAlmacen that points
                    // outward to another table.
                    table.ForeignKey(
                        name: "FK_ArchivosAlmacen_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id");
                });

            // Id has no identity annotation, unlike the other two new tables, so every insert must
            // supply Id explicitly. FaltantesRevision is non-nullable, so an insert must also give
            // it a value.
            migrationBuilder.CreateTable(
                name: "EstadoMigracionAlmacen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    UltimaCorridaMigracionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    MigracionTerminadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UltimoMotivoFalla = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    UltimaRevisionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FaltantesRevision = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EstadoMigracionAlmacen", x => x.Id);
                });

            // Each row records a source row that failed, identified by the table name in
            // TablaOrigen (at most 60 characters) and the row key in IdOrigen. Motivo is limited
            // to 1000 characters, so longer messages must be shortened before saving.
            migrationBuilder.CreateTable(
                name: "FallasMigracionAlmacen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TablaOrigen = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    IdOrigen = table.Column<int>(type: "int", nullable: false),
                    Motivo = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    IntentoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FallasMigracionAlmacen", x => x.Id);
                });

            // These eight indexes cover every new reference column. They speed up joins to
            // ArchivosAlmacen and lookups of which records point at a given file.
            migrationBuilder.CreateIndex(
                name: "IX_VisorNominaAnual_ArchivoDetalleMensualId",
                table: "VisorNominaAnual",
                column: "ArchivoDetalleMensualId");

            migrationBuilder.CreateIndex(
                name: "IX_OpinionesCumplimiento_ArchivoId",
                table: "OpinionesCumplimiento",
                column: "ArchivoId");

            migrationBuilder.CreateIndex(
                name: "IX_NotificacionesBuzon_ArchivoActoId",
                table: "NotificacionesBuzon",
                column: "ArchivoActoId");

            migrationBuilder.CreateIndex(
                name: "IX_NotificacionesBuzon_ArchivoAcuseId",
                table: "NotificacionesBuzon",
                column: "ArchivoAcuseId");

            migrationBuilder.CreateIndex(
                name: "IX_NotificacionesBuzon_ArchivoAvisoId",
                table: "NotificacionesBuzon",
                column: "ArchivoAvisoId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentosDeclaracion_ArchivoId",
                table: "DocumentosDeclaracion",
                column: "ArchivoId");

            migrationBuilder.CreateIndex(
                name: "IX_ConstanciasFiscales_ArchivoId",
                table: "ConstanciasFiscales",
                column: "ArchivoId");

            migrationBuilder.CreateIndex(
                name: "IX_AcusesContabilidad_ArchivoId",
                table: "AcusesContabilidad",
                column: "ArchivoId");

            // BorradoPorPlazoUtc is nullable, and the index includes the NULL rows. This lets
            // queries separate files that still exist from those marked deleted by the retention
            // deadline without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ArchivosAlmacen_BorradoPorPlazoUtc",
                table: "ArchivosAlmacen",
                column: "BorradoPorPlazoUtc");

            // Column order matters in this index. It helps queries that filter on EmpresaId alone,
            // on EmpresaId with Tipo, or on all three columns, but not a query that filters on
            // Carpeta alone.
            migrationBuilder.CreateIndex(
                name: "IX_ArchivosAlmacen_EmpresaId_Tipo_Carpeta",
                table: "ArchivosAlmacen",
                columns: new[] { "EmpresaId", "Tipo", "Carpeta" });

            // This index is not unique, so several ArchivosAlmacen rows may share the same hash.
            // The index only speeds up looking files up by their hash.
            migrationBuilder.CreateIndex(
                name: "IX_ArchivosAlmacen_HuellaSha256",
                table: "ArchivosAlmacen",
                column: "HuellaSha256");

            // Because this index is unique, two rows can never share a relative path, and
            // inserting a duplicate path fails. An nvarchar(400) key takes up to 800 bytes, which
            // stays within SQL Server's size limit for a nonclustered index key.
            migrationBuilder.CreateIndex(
                name: "IX_ArchivosAlmacen_RutaRelativa",
                table: "ArchivosAlmacen",
                column: "RutaRelativa",
                unique: true);

            // The unique pair allows only one failure row per source row. Recording a second
            // failure for the same TablaOrigen and IdOrigen must update the existing row, because
            // a new insert would be rejected.
            migrationBuilder.CreateIndex(
                name: "IX_FallasMigracionAlmacen_TablaOrigen_IdOrigen",
                table: "FallasMigracionAlmacen",
                columns: new[] { "TablaOrigen", "IdOrigen" },
                unique: true);

            // None of these foreign keys request cascading. The only enforced rule is that each
            // non-NULL ArchivoId must match an existing ArchivosAlmacen Id, while NULL values are
            // never checked.
            migrationBuilder.AddForeignKey(
                name: "FK_AcusesContabilidad_ArchivosAlmacen_ArchivoId",
                table: "AcusesContabilidad",
                column: "ArchivoId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_ConstanciasFiscales_ArchivosAlmacen_ArchivoId",
                table: "ConstanciasFiscales",
                column: "ArchivoId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_DocumentosDeclaracion_ArchivosAlmacen_ArchivoId",
                table: "DocumentosDeclaracion",
                column: "ArchivoId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_NotificacionesBuzon_ArchivosAlmacen_ArchivoActoId",
                table: "NotificacionesBuzon",
                column: "ArchivoActoId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_NotificacionesBuzon_ArchivosAlmacen_ArchivoAcuseId",
                table: "NotificacionesBuzon",
                column: "ArchivoAcuseId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_NotificacionesBuzon_ArchivosAlmacen_ArchivoAvisoId",
                table: "NotificacionesBuzon",
                column: "ArchivoAvisoId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_OpinionesCumplimiento_ArchivosAlmacen_ArchivoId",
                table: "OpinionesCumplimiento",
                column: "ArchivoId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");

            // This is the last of the eight reference constraints. After it runs, every new
            // Archivo column in the six tables is tied to ArchivosAlmacen.
            migrationBuilder.AddForeignKey(
                name: "FK_VisorNominaAnual_ArchivosAlmacen_ArchivoDetalleMensualId",
                table: "VisorNominaAnual",
                column: "ArchivoDetalleMensualId",
                principalTable: "ArchivosAlmacen",
                principalColumn: "Id");
        }
    }
}
