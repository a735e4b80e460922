/*
 * Entity Framework Core migration that adds two SQL Server tables: rules in ReglasFacilidad and
 * per-company exclusions in ExclusionesObligacion, which may point to a rule through a nullable
 * foreign key. Up creates the rule table first, then the exclusion table with foreign keys to
 * Empresas and ReglasFacilidad, then the indexes. Down removes both tables in reverse order so
 * that no foreign key is left pointing at a dropped table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarExclusionesObligacion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Created before ExclusionesObligacion because that table's foreign key needs
            // ReglasFacilidad to exist. Identity "1, 1" numbers Id from 1 in steps of 1. Tope is
            // nullable decimal(18,2): up to 16 digits before the point and 2 after, e.g.
            // 1234567890123456.78.
            migrationBuilder.CreateTable(
                name: "ReglasFacilidad",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Clave = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Nombre = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Persona = table.Column<int>(type: "int", nullable: false),
                    Obligaciones = table.Column<int>(type: "int", nullable: false),
                    Tope = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    BaseTope = table.Column<int>(type: "int", nullable: false),
                    Reactivacion = table.Column<int>(type: "int", nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Activa = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReglasFacilidad", x => x.Id);
                });

            // Each row links a company, an Ejercicio and an Obligacion. ReglaFacilidadId is
            // nullable, so an exclusion can exist without any rule. CreadoPorId and CreadoUtc are
            // required, while the Modificado and TopeEnterado columns stay null until they are
            // set.
            migrationBuilder.CreateTable(
                name: "ExclusionesObligacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Obligacion = table.Column<int>(type: "int", nullable: false),
                    ReglaFacilidadId = table.Column<int>(type: "int", nullable: true),
                    Nota = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ReactivadaDesdeMes = table.Column<int>(type: "int", nullable: true),
                    ReactivadaPorTope = table.Column<bool>(type: "bit", nullable: false),
                    TopeEnteradoPorId = table.Column<int>(type: "int", nullable: true),
                    TopeEnteradoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreadoPorId = table.Column<int>(type: "int", nullable: false),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExclusionesObligacion", x => x.Id);
                    // Cascade: deleting a row from Empresas also deletes all of that company's
                    // exclusions.
                    table.ForeignKey(
                        name: "FK_ExclusionesObligacion_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a rule cannot be deleted while any exclusion still references it.
                    // Rows whose ReglaFacilidadId is null never block a deletion.
                    table.ForeignKey(
                        name: "FK_ExclusionesObligacion_ReglasFacilidad_ReglaFacilidadId",
                        column: x => x.ReglaFacilidadId,
                        principalTable: "ReglasFacilidad",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique: at most one exclusion per company, Ejercicio and Obligacion. A second insert
            // with the same three values fails.
            migrationBuilder.CreateIndex(
                name: "IX_ExclusionesObligacion_EmpresaId_Ejercicio_Obligacion",
                table: "ExclusionesObligacion",
                columns: new[] { "EmpresaId", "Ejercicio", "Obligacion" },
                unique: true);

            // Non-unique index on the foreign key column, used for lookups by rule and for the
            // Restrict check on rule deletion.
            migrationBuilder.CreateIndex(
                name: "IX_ExclusionesObligacion_ReglaFacilidadId",
                table: "ExclusionesObligacion",
                column: "ReglaFacilidadId");

            // Unique on the triple only, so the same Clave may repeat across different Ejercicio
            // or Persona values but not within both.
            migrationBuilder.CreateIndex(
                name: "IX_ReglasFacilidad_Ejercicio_Clave_Persona",
                table: "ReglasFacilidad",
                columns: new[] { "Ejercicio", "Clave", "Persona" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Exclusions are dropped first because they hold the foreign key to ReglasFacilidad.
            // Dropping the rules first would fail on that constraint.
            migrationBuilder.DropTable(
                name: "ExclusionesObligacion");

            migrationBuilder.DropTable(
                name: "ReglasFacilidad");
        }
    }
}
