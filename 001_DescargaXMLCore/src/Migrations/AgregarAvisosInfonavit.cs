/*
 * Adds two SQL Server tables through Entity Framework Core migrations: ValoresInfonavit, holding
 * dated decimal values per concept, and AvisosInfonavit, holding per-company notice records tied
 * to Empresas. Up creates both tables, then their indexes, then the foreign key. Down drops the
 * tables. Neither table references the other.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarAvisosInfonavit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Desde is required but Hasta is nullable, so a row may have no end date.
            // decimal(18,4) stores up to four fractional digits and rounds anything finer on save.
            migrationBuilder.CreateTable(
                name: "ValoresInfonavit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Concepto = table.Column<int>(type: "int", nullable: false),
                    Desde = table.Column<DateOnly>(type: "date", nullable: false),
                    Hasta = table.Column<DateOnly>(type: "date", nullable: true),
                    Valor = table.Column<decimal>(type: "decimal(18,4)", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an identity column seeded at 1 and stepped by 1, so SQL Server assigns
                    // it on insert and callers must not supply it.
                    table.PrimaryKey("PK_ValoresInfonavit", x => x.Id);
                });

            // The string columns carry fixed maximum lengths, for example 11 characters for
            // RegistroPatronal and Nss and 14 for Folio. SQL Server rejects longer values on
            // insert. Valor, FechaOtorgamiento and NombreArchivo are the only nullable columns.
            migrationBuilder.CreateTable(
                name: "AvisosInfonavit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    RegistroPatronal = table.Column<string>(type: "nvarchar(11)", maxLength: 11, nullable: false),
                    Nss = table.Column<string>(type: "nvarchar(11)", maxLength: 11, nullable: false),
                    NumeroCredito = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Clasificacion = table.Column<int>(type: "int", nullable: false),
                    TipoAviso = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    Folio = table.Column<string>(type: "nvarchar(14)", maxLength: 14, nullable: false),
                    FechaAviso = table.Column<DateOnly>(type: "date", nullable: false),
                    TipoDescuento = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    Valor = table.Column<decimal>(type: "decimal(18,4)", nullable: true),
                    FechaOtorgamiento = table.Column<DateOnly>(type: "date", nullable: true),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    Motivo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    NombreArchivo = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: true),
                    CargadoPor = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    CargadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Like ValoresInfonavit, the key is an identity Id, so uniqueness of real data
                    // comes only from the indexes below.
                    table.PrimaryKey("PK_AvisosInfonavit", x => x.Id);
                });

            // The same Folio may appear under different companies, but a second row with an
            // existing EmpresaId and Folio pair fails the insert.
            migrationBuilder.CreateIndex(
                name: "IX_AvisosInfonavit_EmpresaId_Folio",
                table: "AvisosInfonavit",
                columns: new[] { "EmpresaId", "Folio" },
                unique: true);

            // This index is not unique, so a company may hold several notices for the same
            // RegistroPatronal and Nss. It only speeds lookups on that column order.
            migrationBuilder.CreateIndex(
                name: "IX_AvisosInfonavit_EmpresaId_RegistroPatronal_Nss",
                table: "AvisosInfonavit",
                columns: new[] { "EmpresaId", "RegistroPatronal", "Nss" });

            // Allows at most one value per Concepto for a given Desde, for example one row for
            // concept 1 starting on a given date.
            migrationBuilder.CreateIndex(
                name: "IX_ValoresInfonavit_Concepto_Desde",
                table: "ValoresInfonavit",
                columns: new[] { "Concepto", "Desde" },
                unique: true);

            // With Restrict, deleting an Empresas row still referenced by a notice fails until
            // those notices are removed. The Empresas table must already exist when this runs.
            migrationBuilder.AddForeignKey(
                name: "FK_AvisosInfonavit_Empresas_EmpresaId",
                table: "AvisosInfonavit",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and its foreign key to Empresas.
            migrationBuilder.DropTable(
                name: "AvisosInfonavit");

            // Its unique Concepto and Desde index is dropped along with it.
            migrationBuilder.DropTable(
                name: "ValoresInfonavit");
        }
    }
}
