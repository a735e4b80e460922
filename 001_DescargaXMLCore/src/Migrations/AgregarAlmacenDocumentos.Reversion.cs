/*
 * Reverts the document-store schema on SQL Server. It removes the foreign keys that point at
 * ArchivosAlmacen, drops that table and the two migration-tracking tables, then drops the indexes
 * and file-reference columns on six tables plus MesesConservarPdf on ConfiguracionesJob. Finally
 * it makes the Pdf column on four tables non-nullable again. The steps must run in this order:
 * constraints, then tables, then indexes, then columns, then the Pdf changes. Each step only
 * succeeds once whatever depends on the object being removed is already gone.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarAlmacenDocumentos : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // All eight foreign keys into ArchivosAlmacen are dropped first. These cover one on
            // each of five tables and three on NotificacionesBuzon. The database refuses to drop a
            // table while any constraint still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_AcusesContabilidad_ArchivosAlmacen_ArchivoId",
                table: "AcusesContabilidad");

            migrationBuilder.DropForeignKey(
                name: "FK_ConstanciasFiscales_ArchivosAlmacen_ArchivoId",
                table: "ConstanciasFiscales");

            migrationBuilder.DropForeignKey(
                name: "FK_DocumentosDeclaracion_ArchivosAlmacen_ArchivoId",
                table: "DocumentosDeclaracion");

            migrationBuilder.DropForeignKey(
                name: "FK_NotificacionesBuzon_ArchivosAlmacen_ArchivoActoId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropForeignKey(
                name: "FK_NotificacionesBuzon_ArchivosAlmacen_ArchivoAcuseId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropForeignKey(
                name: "FK_NotificacionesBuzon_ArchivosAlmacen_ArchivoAvisoId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropForeignKey(
                name: "FK_OpinionesCumplimiento_ArchivosAlmacen_ArchivoId",
                table: "OpinionesCumplimiento");

            migrationBuilder.DropForeignKey(
                name: "FK_VisorNominaAnual_ArchivosAlmacen_ArchivoDetalleMensualId",
                table: "VisorNominaAnual");

            // Dropping this table deletes every stored file row. Nothing in this method copies
            // that content back into the Pdf columns, so a document held only here does not
            // survive the rollback.
            migrationBuilder.DropTable(
                name: "ArchivosAlmacen");

            // Neither of these two tables is referenced by the foreign keys above, so their
            // position after ArchivosAlmacen is not forced by a constraint.
            migrationBuilder.DropTable(
                name: "EstadoMigracionAlmacen");

            migrationBuilder.DropTable(
                name: "FallasMigracionAlmacen");

            // Each index on a file-reference column is removed before its column. SQL Server will
            // not drop a column that an index still depends on.
            migrationBuilder.DropIndex(
                name: "IX_VisorNominaAnual_ArchivoDetalleMensualId",
                table: "VisorNominaAnual");

            migrationBuilder.DropIndex(
                name: "IX_OpinionesCumplimiento_ArchivoId",
                table: "OpinionesCumplimiento");

            migrationBuilder.DropIndex(
                name: "IX_NotificacionesBuzon_ArchivoActoId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropIndex(
                name: "IX_NotificacionesBuzon_ArchivoAcuseId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropIndex(
                name: "IX_NotificacionesBuzon_ArchivoAvisoId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropIndex(
                name: "IX_DocumentosDeclaracion_ArchivoId",
                table: "DocumentosDeclaracion");

            migrationBuilder.DropIndex(
                name: "IX_ConstanciasFiscales_ArchivoId",
                table: "ConstanciasFiscales");

            migrationBuilder.DropIndex(
                name: "IX_AcusesContabilidad_ArchivoId",
                table: "AcusesContabilidad");

            // The reference columns can be dropped now because their foreign keys and indexes are
            // gone. NotificacionesBuzon loses three columns, one per removed constraint.
            migrationBuilder.DropColumn(
                name: "ArchivoDetalleMensualId",
                table: "VisorNominaAnual");

            migrationBuilder.DropColumn(
                name: "ArchivoId",
                table: "OpinionesCumplimiento");

            migrationBuilder.DropColumn(
                name: "ArchivoActoId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropColumn(
                name: "ArchivoAcuseId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropColumn(
                name: "ArchivoAvisoId",
                table: "NotificacionesBuzon");

            migrationBuilder.DropColumn(
                name: "ArchivoId",
                table: "DocumentosDeclaracion");

            migrationBuilder.DropColumn(
                name: "ArchivoId",
                table: "ConstanciasFiscales");

            // This configuration column has no key or index among those removed above, so it could
            // sit anywhere in this column-dropping run.
            migrationBuilder.DropColumn(
                name: "MesesConservarPdf",
                table: "ConfiguracionesJob");

            migrationBuilder.DropColumn(
                name: "ArchivoId",
                table: "AcusesContabilidad");

            // Pdf becomes NOT NULL with an empty byte array as its default. Existing rows with a
            // NULL Pdf are given that zero-length value rather than making the change fail. A row
            // whose file lived only in the dropped store therefore ends up with a 0-byte Pdf.
            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "OpinionesCumplimiento",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[0],
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)",
                oldNullable: true);

            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "DocumentosDeclaracion",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[0],
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)",
                oldNullable: true);

            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "ConstanciasFiscales",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[0],
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)",
                oldNullable: true);

            // This is the last of four identical Pdf reversions, for OpinionesCumplimiento,
            // DocumentosDeclaracion, ConstanciasFiscales and AcusesContabilidad.
            // NotificacionesBuzon and VisorNominaAnual get no Pdf change here.
            migrationBuilder.AlterColumn<byte[]>(
                name: "Pdf",
                table: "AcusesContabilidad",
                type: "varbinary(max)",
                nullable: false,
                defaultValue: new byte[0],
                oldClrType: typeof(byte[]),
                oldType: "varbinary(max)",
                oldNullable: true);
        }
    }
}
