/*
 * Changes the SQL Server schema managed through Entity Framework Core by adding two integer
 * columns to ConfiguracionesJob and three new tables tied to Empresas. Up adds the columns first.
 * It then creates VisorFacturas, VisorNominaAnual and VisorNominaMeses, each with a
 * database-generated identity key and a foreign key to Empresas.Id, and finishes with one index
 * per table. Down drops the three tables and then the two columns, which discards any data they
 * held. Applying Up requires an existing Empresas table with an Id column, since every new foreign
 * key points to it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261029183512_AgregarVisorSat")]
    public partial class AgregarVisorSat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so each existing ConfiguracionesJob row needs a value
            // when it is added; defaultValue 0 gives every such row 0 instead of making the ALTER
            // fail.
            migrationBuilder.AddColumn<int>(
                name: "DiaVisorSat",
                table: "ConfiguracionesJob",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Like DiaVisorSat, each configuration row that existed before this migration reads
            // HoraVisorSat as 0 until something updates it.
            migrationBuilder.AddColumn<int>(
                name: "HoraVisorSat",
                table: "ConfiguracionesJob",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nothing here makes EmpresaId, Ejercicio and Mes unique, so several VisorFacturas
            // rows may share a company and month while differing in Sentido and the short text
            // columns. Every amount is decimal(18,2): 18 digits minus a scale of 2 leaves at most
            // 16 digits before the point and two after it. TipoComprobante holds a single
            // character, and only FechaCorteSat and FechaGeneracionSat may be null.
            migrationBuilder.CreateTable(
                name: "VisorFacturas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    Sentido = table.Column<int>(type: "int", nullable: false),
                    TipoComprobante = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: false),
                    RegimenFiscal = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MetodoPago = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    GrupoFormaPago = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    GrupoUso = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MarcaPodebi = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MarcaDecreto = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    CfdiVigentes = table.Column<int>(type: "int", nullable: false),
                    CfdiCancelados = table.Column<int>(type: "int", nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Descuento = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    SubTotalNeto = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    RetIsr = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    RetIva = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    RetIeps = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TrasIva = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TrasIvaTasa08 = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TrasIvaTasa16 = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TrasIeps = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BaseIva08 = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BaseIva16 = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BaseIva0 = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IvaExento = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IvaNoObjeto = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BaseIeps = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ImportePagado = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BaseIvaPodebi = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    BaseIvaDecreto = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    FechaCorteSat = table.Column<DateOnly>(type: "date", nullable: true),
                    FechaGeneracionSat = table.Column<DateOnly>(type: "date", nullable: true),
                    ConsultadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an identity with seed 1 and increment 1, so the database assigns 1, 2,
                    // 3 and so on, and inserts must not supply their own value.
                    table.PrimaryKey("PK_VisorFacturas", x => x.Id);
                    // ReferentialAction.Restrict makes deleting an Empresas row fail while any
                    // VisorFacturas row still references it, so those rows have to be removed
                    // first.
                    table.ForeignKey(
                        name: "FK_VisorFacturas_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds a yearly payroll summary per company with totals, worker counts and ISR
            // figures. MesInicial, MesFinal, ActualizadoSat and the varbinary(max)
            // PdfDetalleMensual may be null. NoAplica is a required bit, so every row must state
            // it explicitly.
            migrationBuilder.CreateTable(
                name: "VisorNominaAnual",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    NoAplica = table.Column<bool>(type: "bit", nullable: false),
                    ConsultadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ActualizadoSat = table.Column<DateOnly>(type: "date", nullable: true),
                    TotalSalarios = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalAsimilados = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalExento = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    SubsidioCausado = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    SubsidioEntregado = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TrabajadoresSalarios = table.Column<int>(type: "int", nullable: false),
                    TrabajadoresAsimilados = table.Column<int>(type: "int", nullable: false),
                    IsrRetenido = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsrEnterado = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    MesInicial = table.Column<int>(type: "int", nullable: true),
                    MesFinal = table.Column<int>(type: "int", nullable: true),
                    PdfDetalleMensual = table.Column<byte[]>(type: "varbinary(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VisorNominaAnual", x => x.Id);
                    // The same Restrict rule applies here: a company that still has a yearly
                    // summary row cannot be deleted until that row is gone.
                    table.ForeignKey(
                        name: "FK_VisorNominaAnual_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The month's Comprobantes count and payroll amounts are stored here, with every
            // column required. The unique index created below allows only one row per company,
            // Ejercicio and Mes.
            migrationBuilder.CreateTable(
                name: "VisorNominaMeses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    Comprobantes = table.Column<int>(type: "int", nullable: false),
                    PagosSalarios = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    PagosAsimilados = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Subsidio = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsrRetenido = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsrEnteradoSalarios = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsrEnteradoAsimilados = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ConsultadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VisorNominaMeses", x => x.Id);
                    // Restrict again blocks deleting a company while it still has monthly payroll
                    // rows.
                    table.ForeignKey(
                        name: "FK_VisorNominaMeses_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This index is not unique, so it only speeds lookups by company and year. Because
            // EmpresaId leads it, it also serves lookups through the EmpresaId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_VisorFacturas_EmpresaId_Ejercicio",
                table: "VisorFacturas",
                columns: new[] { "EmpresaId", "Ejercicio" });

            // Because the index is unique, a second row with the same EmpresaId and Ejercicio is
            // rejected. Saving a newer result for a year that already has a row therefore means
            // updating that row rather than inserting another.
            migrationBuilder.CreateIndex(
                name: "IX_VisorNominaAnual_EmpresaId_Ejercicio",
                table: "VisorNominaAnual",
                columns: new[] { "EmpresaId", "Ejercicio" },
                unique: true);

            // Uniqueness spans all three columns. For example, company 5 may hold rows for Mes 1
            // through 12 of one Ejercicio, but a second row for Mes 3 of that same company and
            // year is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_VisorNominaMeses_EmpresaId_Ejercicio_Mes",
                table: "VisorNominaMeses",
                columns: new[] { "EmpresaId", "Ejercicio", "Mes" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three tables reference only Empresas, not each other, so they can be dropped in
            // any order; dropping them deletes every row they held.
            migrationBuilder.DropTable(name: "VisorFacturas");
            migrationBuilder.DropTable(name: "VisorNominaAnual");
            migrationBuilder.DropTable(name: "VisorNominaMeses");
            // The columns are removed after the tables. Their stored values are lost, and running
            // Up again recreates them with 0 in every row.
            migrationBuilder.DropColumn(name: "DiaVisorSat", table: "ConfiguracionesJob");
            migrationBuilder.DropColumn(name: "HoraVisorSat", table: "ConfiguracionesJob");
        }
    }
}
