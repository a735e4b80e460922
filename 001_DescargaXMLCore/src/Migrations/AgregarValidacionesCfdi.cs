/*
 * An Entity Framework Core migration for SQL Server that extends the schema for CFDI validation.
 * Up adds three columns to Cfdis and one to ConstanciasFiscales, then creates the
 * RegimenesConstancia, RevisionesValidacion and ValidacionesDesactivadas tables with their keys
 * and indexes. Down undoes this by dropping the three tables before removing the added columns.
 * The DbContext attribute binds the migration to AppDbContext, and the id string in the Migration
 * attribute places it in the order of applied migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Core.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261104201533_AgregarValidacionesCfdi")]
    public partial class AgregarValidacionesCfdi : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in Cfdis get NULL and the column can be added without a
            // value.
            migrationBuilder.AddColumn<string>(
                name: "RegimenFiscalReceptor",
                table: "Cfdis",
                type: "nvarchar(3)",
                maxLength: 3,
                nullable: true);

            // Existing rows keep NULL here, which stays distinct from a stored count of zero.
            migrationBuilder.AddColumn<int>(
                name: "ConceptosConCuentaPredial",
                table: "Cfdis",
                type: "int",
                nullable: true);

            // A non-nullable bit column cannot be added to a table that already holds rows without
            // a default, so existing rows get false (0).
            migrationBuilder.AddColumn<bool>(
                name: "LecturaFiscalV14",
                table: "Cfdis",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so constancias stored before this migration have no value here.
            migrationBuilder.AddColumn<DateTime>(
                name: "RegimenesLeidosUtc",
                table: "ConstanciasFiscales",
                type: "datetime2",
                nullable: true);

            // Each row belongs to one ConstanciasFiscales row; FechaInicio is required while
            // FechaFin may be NULL.
            migrationBuilder.CreateTable(
                name: "RegimenesConstancia",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ConstanciaFiscalId = table.Column<int>(type: "int", nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    FechaInicio = table.Column<DateOnly>(type: "date", nullable: false),
                    FechaFin = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegimenesConstancia", x => x.Id);
                    // With cascade, deleting a ConstanciasFiscales row also deletes its
                    // RegimenesConstancia rows.
                    table.ForeignKey(
                        name: "FK_RegimenesConstancia_ConstanciasFiscales_ConstanciaFiscalId",
                        column: x => x.ConstanciaFiscalId,
                        principalTable: "ConstanciasFiscales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RevisionesValidacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    CfdiDescargadoId = table.Column<int>(type: "int", nullable: false),
                    Usuario = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    RevisadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Comentario = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RevisionesValidacion", x => x.Id);
                    // No onDelete is given, so the builder's default NoAction applies: deleting a
                    // Cfdis row that still has reviews fails instead of removing them.
                    table.ForeignKey(
                        name: "FK_RevisionesValidacion_Cfdis_CfdiDescargadoId",
                        column: x => x.CfdiDescargadoId,
                        principalTable: "Cfdis",
                        principalColumn: "Id");
                    // Deleting an Empresas row cascades to that company's review rows.
                    table.ForeignKey(
                        name: "FK_RevisionesValidacion_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ValidacionesDesactivadas",
                columns: table => new
                {
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per company and key, so disabling the same
                    // key twice for one company is rejected.
                    table.PrimaryKey("PK_ValidacionesDesactivadas", x => new { x.EmpresaId, x.Clave });
                    table.ForeignKey(
                        name: "FK_ValidacionesDesactivadas_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQL Server does not index foreign key columns on its own, so this index supports
            // lookups and joins by constancia.
            migrationBuilder.CreateIndex(
                name: "IX_RegimenesConstancia_ConstanciaFiscalId",
                table: "RegimenesConstancia",
                column: "ConstanciaFiscalId");

            // Covers lookups by CFDI alone, which the unique index below cannot serve because it
            // leads with EmpresaId.
            migrationBuilder.CreateIndex(
                name: "IX_RevisionesValidacion_CfdiDescargadoId",
                table: "RevisionesValidacion",
                column: "CfdiDescargadoId");

            // Unique on the triple: a company can record at most one review per key and CFDI, and
            // inserting the same triple again fails.
            migrationBuilder.CreateIndex(
                name: "IX_RevisionesValidacion_EmpresaId_Clave_CfdiDescargadoId",
                table: "RevisionesValidacion",
                columns: new[] { "EmpresaId", "Clave", "CfdiDescargadoId" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes and foreign keys, so no separate DropIndex
            // calls are needed.
            migrationBuilder.DropTable(name: "RegimenesConstancia");

            migrationBuilder.DropTable(name: "RevisionesValidacion");

            migrationBuilder.DropTable(name: "ValidacionesDesactivadas");

            // Dropping a column discards its stored values; running Up again brings the columns
            // back as NULL or false, not their old data.
            migrationBuilder.DropColumn(name: "RegimenesLeidosUtc", table: "ConstanciasFiscales");

            migrationBuilder.DropColumn(name: "ConceptosConCuentaPredial", table: "Cfdis");

            migrationBuilder.DropColumn(name: "LecturaFiscalV14", table: "Cfdis");

            migrationBuilder.DropColumn(name: "RegimenFiscalReceptor", table: "Cfdis");
        }
    }
}
