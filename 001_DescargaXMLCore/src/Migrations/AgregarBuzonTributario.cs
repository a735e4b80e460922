/*
 * Entity Framework Core migration that adds an integer column to ConfiguracionesJob and creates
 * three tables, each holding rows per company through an EmpresaId foreign key to Empresas. Up
 * adds the column, creates the tables with their keys, and then adds one index per table. Two of
 * those indexes are unique and stop the same item from being stored twice for one company. Down
 * drops the three tables and then removes the column, returning the schema to its prior shape.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarBuzonTributario : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so every existing ConfiguracionesJob row gets the
            // default value 0 when the migration runs.
            migrationBuilder.AddColumn<int>(
                name: "HoraBuzonTributario",
                table: "ConfiguracionesJob",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Each row holds the folio, authority and act text with fixed maximum lengths, plus
            // three optional PDFs stored as varbinary(max). FechaNotificacion is required, while
            // FechaSurteEfectos and FechaAviso may be null.
            migrationBuilder.CreateTable(
                name: "NotificacionesBuzon",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Folio = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Autoridad = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Acto = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    FechaNotificacion = table.Column<DateOnly>(type: "date", nullable: false),
                    FechaSurteEfectos = table.Column<DateOnly>(type: "date", nullable: true),
                    FechaAviso = table.Column<DateOnly>(type: "date", nullable: true),
                    PdfAviso = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    PdfActo = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    PdfAcuse = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    GeneraPendiente = table.Column<bool>(type: "bit", nullable: false),
                    DescargadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // With Identity "1, 1", SQL Server numbers Id automatically, starting at 1 and
                    // adding 1 for each row.
                    table.PrimaryKey("PK_NotificacionesBuzon", x => x.Id);
                    // Restrict means an Empresas row cannot be deleted while any notification
                    // still points to it; those rows must be removed first.
                    table.ForeignKey(
                        name: "FK_NotificacionesBuzon_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table reuses the folio, authority and act columns but has no PDFs and no
            // notification date. VistaUltimaVezUtc is required.
            migrationBuilder.CreateTable(
                name: "NotificacionesPorAbrirBuzon",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Folio = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Autoridad = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Acto = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    FechaAviso = table.Column<DateOnly>(type: "date", nullable: true),
                    VistaUltimaVezUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificacionesPorAbrirBuzon", x => x.Id);
                    // Deleting a company is blocked here too while any of its rows remain.
                    table.ForeignKey(
                        name: "FK_NotificacionesPorAbrirBuzon_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Uuid allows up to 36 characters, which fits the hyphenated text form of a GUID.
            // FechaSolicitud stores date and time, while Vencimiento stores only a date.
            migrationBuilder.CreateTable(
                name: "SolicitudesCancelacionBuzon",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    IdComunicado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Uuid = table.Column<string>(type: "nvarchar(36)", maxLength: 36, nullable: false),
                    FechaSolicitud = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Vencimiento = table.Column<DateOnly>(type: "date", nullable: false),
                    DetectadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SolicitudesCancelacionBuzon", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SolicitudesCancelacionBuzon_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The same folio may appear for different companies, but a second row with an existing
            // (EmpresaId, Folio) pair fails on insert. Because EmpresaId leads the index, it also
            // serves lookups by company.
            migrationBuilder.CreateIndex(
                name: "IX_NotificacionesBuzon_EmpresaId_Folio",
                table: "NotificacionesBuzon",
                columns: new[] { "EmpresaId", "Folio" },
                unique: true);

            // This index is not unique, so the table accepts repeated folios for one company; it
            // only speeds lookups by EmpresaId.
            migrationBuilder.CreateIndex(
                name: "IX_NotificacionesPorAbrirBuzon_EmpresaId",
                table: "NotificacionesPorAbrirBuzon",
                column: "EmpresaId");

            // A row is rejected only when all three values match an existing row. For example, the
            // same Uuid under a different IdComunicado is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_SolicitudesCancelacionBuzon_EmpresaId_IdComunicado_Uuid",
                table: "SolicitudesCancelacionBuzon",
                columns: new[] { "EmpresaId", "IdComunicado", "Uuid" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // None of the three tables references another, so the order of these drops does not
            // matter. Empresas is left in place.
            migrationBuilder.DropTable(
                name: "NotificacionesBuzon");

            migrationBuilder.DropTable(
                name: "NotificacionesPorAbrirBuzon");

            migrationBuilder.DropTable(
                name: "SolicitudesCancelacionBuzon");

            // The column is dropped last, and any hour values stored in it are lost.
            migrationBuilder.DropColumn(
                name: "HoraBuzonTributario",
                table: "ConfiguracionesJob");
        }
    }
}
