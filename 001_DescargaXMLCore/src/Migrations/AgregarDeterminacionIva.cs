/*
 * Creates the storage for IVA determination as an EF Core migration: five tables, their unique
 * indexes, and foreign keys to the existing Cfdis and Empresas tables. Up builds the two per-CFDI
 * tables with inline cascade keys to Cfdis and the three per-company tables without keys, adds the
 * unique indexes, and only then attaches the three company keys to Empresas. Down drops the five
 * tables, and their indexes and keys go with them. None of the five tables references another, so
 * neither method depends on the order of the tables among themselves.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    public partial class AgregarDeterminacionIva : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds at most one decision per CFDI, enforced by the unique index on CfdiId created
            // further down. Porcentaje as decimal(5,2) stores values up to 999.99 with two
            // decimals, so 16.5 is kept as 16.50. Every column except the key, CfdiId,
            // FueraDelFactor, ModificadoUtc and Incluir may be null.
            migrationBuilder.CreateTable(
                name: "DecisionesIvaCfdi",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiId = table.Column<int>(type: "int", nullable: false),
                    Destino = table.Column<int>(type: "int", nullable: true),
                    Porcentaje = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: true),
                    FueraDelFactor = table.Column<bool>(type: "bit", nullable: false),
                    TratamientoNotaPpd = table.Column<int>(type: "int", nullable: true),
                    Nota = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Incluir = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DecisionesIvaCfdi", x => x.Id);
                    // Cascade means deleting a Cfdis row also deletes its decision row, so nothing
                    // here can outlive its CFDI.
                    table.ForeignKey(
                        name: "FK_DecisionesIvaCfdi_Cfdis_CfdiId",
                        column: x => x.CfdiId,
                        principalTable: "Cfdis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Stores per-payment choices under one CFDI, each tied to a related UUID and an
            // optional installment number. UuidRelacionado is capped at 36 characters, the length
            // of a hyphenated GUID.
            migrationBuilder.CreateTable(
                name: "DecisionesIvaPago",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiId = table.Column<int>(type: "int", nullable: false),
                    UuidRelacionado = table.Column<string>(type: "nvarchar(36)", maxLength: 36, nullable: false),
                    NumParcialidad = table.Column<int>(type: "int", nullable: true),
                    UsarProporcional = table.Column<bool>(type: "bit", nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DecisionesIvaPago", x => x.Id);
                    // Cascade again, so a deleted CFDI takes all of its payment decisions with it.
                    table.ForeignKey(
                        name: "FK_DecisionesIvaPago_Cfdis_CfdiId",
                        column: x => x.CfdiId,
                        principalTable: "Cfdis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one settings row per company and fiscal year, enforced by the unique index on
            // EmpresaId and Ejercicio. The decimal(9,6) factor columns keep six decimals and at
            // most three integer digits, so 0.8734215 is stored rounded to 0.873422. Unlike the
            // other tables, ModificadoUtc is nullable here.
            migrationBuilder.CreateTable(
                name: "ConfiguracionesIva",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Metodo = table.Column<int>(type: "int", nullable: false),
                    FactorAnual = table.Column<decimal>(type: "decimal(9,6)", precision: 9, scale: 6, nullable: true),
                    OrigenFactor = table.Column<int>(type: "int", nullable: true),
                    FactorCalculado = table.Column<decimal>(type: "decimal(9,6)", precision: 9, scale: 6, nullable: true),
                    NotasCompensacion = table.Column<int>(type: "int", nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here; the key to Empresas is added after
                    // all tables and indexes exist.
                    table.PrimaryKey("PK_ConfiguracionesIva", x => x.Id);
                });

            // Keeps a numbered version of the result for each company and month. The unique index
            // further down allows several versions of a month but never two with the same Version.
            // Factor is required here although the yearly factors in ConfiguracionesIva are
            // optional, and the three amount columns use decimal(18,2). ResultadoJson is
            // nvarchar(max) and cannot be null.
            migrationBuilder.CreateTable(
                name: "DeterminacionesIva",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Anio = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    Version = table.Column<int>(type: "int", nullable: false),
                    Metodo = table.Column<int>(type: "int", nullable: false),
                    Factor = table.Column<decimal>(type: "decimal(9,6)", precision: 9, scale: 6, nullable: false),
                    OrigenFactor = table.Column<int>(type: "int", nullable: true),
                    Resultado = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SaldoRemanente = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiferidoQueSale = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ResultadoJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CerradoPorId = table.Column<int>(type: "int", nullable: true),
                    CerradoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Reabierto = table.Column<bool>(type: "bit", nullable: false),
                    MotivoReapertura = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    ReabiertoPorId = table.Column<int>(type: "int", nullable: true),
                    ReabiertoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeterminacionesIva", x => x.Id);
                });

            // Holds at most one row per company, year and month, enforced by the unique index on
            // those three columns.
            migrationBuilder.CreateTable(
                name: "DevolucionesIva",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Anio = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DevolucionesIva", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ConfiguracionesIva_EmpresaId_Ejercicio",
                table: "ConfiguracionesIva",
                columns: new[] { "EmpresaId", "Ejercicio" },
                unique: true);

            // Unique on CfdiId alone, so a second decision for the same CFDI is rejected by the
            // database.
            migrationBuilder.CreateIndex(
                name: "IX_DecisionesIvaCfdi_CfdiId",
                table: "DecisionesIvaCfdi",
                column: "CfdiId",
                unique: true);

            // This index has no filter, so SQL Server treats NULL in NumParcialidad as an ordinary
            // value. For a given CFDI and UUID only one row may leave the installment empty, and
            // each numbered installment may appear once.
            migrationBuilder.CreateIndex(
                name: "IX_DecisionesIvaPago_CfdiId_UuidRelacionado_NumParcialidad",
                table: "DecisionesIvaPago",
                columns: new[] { "CfdiId", "UuidRelacionado", "NumParcialidad" },
                unique: true);

            // Including Version lets a month be stored again under a new number. Inserting a row
            // with an existing EmpresaId, Anio, Mes and Version fails.
            migrationBuilder.CreateIndex(
                name: "IX_DeterminacionesIva_EmpresaId_Anio_Mes_Version",
                table: "DeterminacionesIva",
                columns: new[] { "EmpresaId", "Anio", "Mes", "Version" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DevolucionesIva_EmpresaId_Anio_Mes",
                table: "DevolucionesIva",
                columns: new[] { "EmpresaId", "Anio", "Mes" },
                unique: true);

            // Restrict means deleting an Empresas row fails while any rows here still point to it.
            // The same rule holds for the next two keys.
            migrationBuilder.AddForeignKey(
                name: "FK_ConfiguracionesIva_Empresas_EmpresaId",
                table: "ConfiguracionesIva",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DeterminacionesIva_Empresas_EmpresaId",
                table: "DeterminacionesIva",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_DevolucionesIva_Empresas_EmpresaId",
                table: "DevolucionesIva",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping each table also removes its indexes and foreign keys. Because the five
            // tables only reference Cfdis and Empresas, no table blocks another from being dropped
            // first.
            migrationBuilder.DropTable("ConfiguracionesIva");
            migrationBuilder.DropTable("DecisionesIvaCfdi");
            migrationBuilder.DropTable("DecisionesIvaPago");
            migrationBuilder.DropTable("DeterminacionesIva");
            migrationBuilder.DropTable("DevolucionesIva");
        }
    }
}
