/*
 * Builds the starting SQL Server schema in three passes. Up first creates each table with its
 * primary key and only those foreign keys whose target table already exists. It then creates every
 * index and finally adds the leftover foreign keys: those pointing to a table created later, and
 * those closing the Empresas–Usuarios and Equipos–Usuarios cycles. Down drops those late keys
 * first and then drops the tables children-first, so no remaining inline key blocks a drop.
 * Deletes mostly cascade from Empresas, while links that would open a second cascade path to the
 * same table have no delete action. Money uses decimal(18,2), and rates and exchange values use
 * decimal(18,6).
 */
using System;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <summary>
    /// Esquema de partida de la cadena: las tablas y columnas que ninguna migración posterior agrega.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261008120000_Inicial")]
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No foreign keys: one row per update of the EFOS list, with its state, its record
            // count and an optional error of up to 1000 characters. Rows are found by FechaUtc
            // through the index created below.
            migrationBuilder.CreateTable(
                name: "ActualizacionesEfos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FechaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    InformacionAl = table.Column<DateOnly>(type: "date", nullable: true),
                    Registros = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Error = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Origen = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActualizacionesEfos", x => x.Id);
                });

            // Settings table whose Id has no identity, so every insert supplies its own key. Two
            // columns carry defaults for inserts that leave them out: EstructuraNombreArchivo gets
            // "Uuid" and UrlListaEfos gets a fixed CSV address. The hour and day columns are plain
            // ints with no range constraint here, and CorreoPasswordCifrado is unbounded
            // nvarchar(max).
            migrationBuilder.CreateTable(
                name: "ConfiguracionesJob",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    IntervaloHoras = table.Column<int>(type: "int", nullable: false),
                    VentanaDias = table.Column<int>(type: "int", nullable: false),
                    EstructuraNombreArchivo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false, defaultValue: "Uuid"),
                    HoraConstancia = table.Column<int>(type: "int", nullable: false),
                    HoraOpinion = table.Column<int>(type: "int", nullable: false),
                    HoraOpinionImss = table.Column<int>(type: "int", nullable: false),
                    HoraDeclaraciones = table.Column<int>(type: "int", nullable: false),
                    HoraDiot = table.Column<int>(type: "int", nullable: false),
                    HoraAnual = table.Column<int>(type: "int", nullable: false),
                    HoraContabilidadElectronica = table.Column<int>(type: "int", nullable: false),
                    HoraPendientes = table.Column<int>(type: "int", nullable: false),
                    HoraDespacho = table.Column<int>(type: "int", nullable: false),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModificadoPorUsuarioId = table.Column<int>(type: "int", nullable: true),
                    UrlListaEfos = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false, defaultValue: "https://wu1agsprosta001.blob.core.windows.net/agsc-publicaciones/Datos_abiertos/Documents_AGAFF/Listado_completo_69-B.csv"),
                    DiaPendientes = table.Column<int>(type: "int", nullable: false),
                    EfosSolicitadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CorreoServidor = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    CorreoPuerto = table.Column<int>(type: "int", nullable: false),
                    CorreoSeguridad = table.Column<int>(type: "int", nullable: false),
                    CorreoUsuario = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    CorreoPasswordCifrado = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CorreoRemitente = table.Column<string>(type: "nvarchar(320)", maxLength: 320, nullable: true),
                    UrlPublica = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    HoraAvisos = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // A key without identity: Id values come from the code that inserts, not from
                    // the database.
                    table.PrimaryKey("PK_ConfiguracionesJob", x => x.Id);
                });

            // One row per RFC, through the unique index below. Each of the four groups (Presunto,
            // Desvirtuado, Definitivo, Sentencia) keeps an oficio text of up to 300 characters and
            // a date, once for SAT and once for DOF. All of them are nullable, so a row may carry
            // any subset.
            migrationBuilder.CreateTable(
                name: "Efos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Rfc = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    Nombre = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    Situacion = table.Column<int>(type: "int", nullable: false),
                    PresuntoOficioSat = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    PresuntoPublicacionSat = table.Column<DateOnly>(type: "date", nullable: true),
                    PresuntoOficioDof = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    PresuntoPublicacionDof = table.Column<DateOnly>(type: "date", nullable: true),
                    DesvirtuadoOficioSat = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    DesvirtuadoPublicacionSat = table.Column<DateOnly>(type: "date", nullable: true),
                    DesvirtuadoOficioDof = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    DesvirtuadoPublicacionDof = table.Column<DateOnly>(type: "date", nullable: true),
                    DefinitivoOficioSat = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    DefinitivoPublicacionSat = table.Column<DateOnly>(type: "date", nullable: true),
                    DefinitivoOficioDof = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    DefinitivoPublicacionDof = table.Column<DateOnly>(type: "date", nullable: true),
                    SentenciaOficioSat = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    SentenciaPublicacionSat = table.Column<DateOnly>(type: "date", nullable: true),
                    SentenciaOficioDof = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    SentenciaPublicacionDof = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Efos", x => x.Id);
                });

            // Log rows use a bigint identity. EmpresaId, CfdiDescargadoId and LoteDescargaId are
            // nullable ints with no foreign key here, so deleting a company, CFDI or lot neither
            // removes nor blocks its log rows, and those ids may point to rows that no longer
            // exist. Mensaje is required and capped at 4000 characters.
            migrationBuilder.CreateTable(
                name: "Logs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    TimestampUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EmpresaId = table.Column<int>(type: "int", nullable: true),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Exito = table.Column<bool>(type: "bit", nullable: false),
                    Mensaje = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: false),
                    CfdiDescargadoId = table.Column<int>(type: "int", nullable: true),
                    LoteDescargaId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Logs", x => x.Id);
                });

            // Install-wide pending items have no EmpresaId. Tipo and Clave are unique only among
            // rows with Estado 1 (filtered index below), so closed rows with the same pair may
            // pile up while only one open row exists at a time.
            migrationBuilder.CreateTable(
                name: "PendientesInstalacion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Severidad = table.Column<int>(type: "int", nullable: false),
                    Motivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    Enlace = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    PrimeraVezUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ActualizadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CerradoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    MotivoCierre = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PendientesInstalacion", x => x.Id);
                });

            // Created before Pendientes, so its foreign key to Pendientes.Id through
            // PendienteClienteId is added at the end of Up. UsuarioId and NombreUsuario are
            // nullable and not tied to Usuarios, so the stored name outlives the user row.
            migrationBuilder.CreateTable(
                name: "ActividadesPendiente",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PendienteClienteId = table.Column<int>(type: "int", nullable: false),
                    Texto = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: false),
                    FechaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: true),
                    NombreUsuario = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActividadesPendiente", x => x.Id);
                });

            // Acuse PDFs are kept in the row as required varbinary(max). The unique
            // (EnvioContabilidadId, Tipo) index below allows one acuse per type and envío, the
            // rule AgregarAcuse keeps by replacing instead of adding. The cascade to
            // EnviosContabilidad is added at the end of Up, since that table is created later.
            migrationBuilder.CreateTable(
                name: "AcusesContabilidad",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EnvioContabilidadId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    EstatusAlBajar = table.Column<int>(type: "int", nullable: false),
                    Pdf = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    TamanoBytes = table.Column<int>(type: "int", nullable: false),
                    DescargadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AcusesContabilidad", x => x.Id);
                });

            // Tax lines of a CFDI keep both the document-currency figures (Importe, Base, Moneda)
            // and the Mxn ones. TasaOCuota keeps six decimals, e.g. 0.160000, while amounts keep
            // two. Base and BaseMxn are nullable; Importe and ImporteMxn are not. The key to Cfdis
            // is added at the end of Up.
            migrationBuilder.CreateTable(
                name: "CfdiImpuestos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiDescargadoId = table.Column<int>(type: "int", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Impuesto = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    TipoFactor = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: true),
                    TasaOCuota = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    BaseMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    ImporteMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Base = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Moneda = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CfdiImpuestos", x => x.Id);
                });

            // Tax lines per related document, attached to CfdiRelaciones. BaseDR and ImporteDR
            // keep six decimals as read, while BaseMxn and ImporteMxn keep two and, unlike in
            // CfdiImpuestos, may both be null. The key to CfdiRelaciones is added at the end of
            // Up.
            migrationBuilder.CreateTable(
                name: "CfdiImpuestosDR",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiRelacionId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Impuesto = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: false),
                    TipoFactor = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    TasaOCuota = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    BaseDR = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    ImporteDR = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: false),
                    BaseMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    ImporteMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CfdiImpuestosDR", x => x.Id);
                });

            // Links from a CFDI to other UUIDs. Only UuidRelacionado (36 characters, the length of
            // a hyphenated UUID), Origen and the owner id are required; the payment fields are all
            // nullable. The index on UuidRelacionado below lets lookups go from a related UUID
            // back to the CFDIs that cite it.
            migrationBuilder.CreateTable(
                name: "CfdiRelaciones",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CfdiDescargadoId = table.Column<int>(type: "int", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    UuidRelacionado = table.Column<string>(type: "nvarchar(36)", maxLength: 36, nullable: false),
                    TipoRelacion = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    ImportePagado = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    MonedaDocumento = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    NumParcialidad = table.Column<int>(type: "int", nullable: true),
                    SaldoAnterior = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    SaldoInsoluto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    FechaPago = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FormaPagoPago = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    EquivalenciaDR = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    ObjetoImpDR = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    TipoCambioPago = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CfdiRelaciones", x => x.Id);
                });

            // Main CFDI table. The unique (EmpresaId, Uuid) index below allows a UUID once per
            // company, so the same UUID can be stored under two companies. Amounts are
            // decimal(18,2), while TipoCambio and PagoTipoCambio are decimal(18,6). The
            // LecturaFiscalV* flags and the other bit columns are NOT NULL with no default, so
            // every insert must give them a value. The keys to Empresas and Lotes are added at the
            // end of Up, after those tables exist.
            migrationBuilder.CreateTable(
                name: "Cfdis",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    LoteDescargaId = table.Column<int>(type: "int", nullable: true),
                    Uuid = table.Column<string>(type: "nvarchar(36)", maxLength: 36, nullable: false),
                    RfcEmisor = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    RfcReceptor = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    TipoComprobante = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Subtotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ImpuestosTrasladados = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    ImpuestosRetenidos = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    FormaPago = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    MetodoPago = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    Moneda = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    NombreEmisor = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    NombreReceptor = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    TipoCambio = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    NominaPercepciones = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    NominaOtrosPagos = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    NominaDeducciones = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoMontoMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoIvaTrasladadoMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Serie = table.Column<string>(type: "nvarchar(25)", maxLength: 25, nullable: true),
                    Folio = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    FechaPago = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PagoMoneda = table.Column<string>(type: "nvarchar(6)", maxLength: 6, nullable: true),
                    PagoTipoCambio = table.Column<decimal>(type: "decimal(18,6)", precision: 18, scale: 6, nullable: true),
                    PagoSubtotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoTrasladados = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoRetenidos = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoMonto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoSubtotalMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoTrasladadosMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    PagoRetenidosMxn = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    LecturaFiscalV2 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV3 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV4 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV5 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV6 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV7 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV8 = table.Column<bool>(type: "bit", nullable: false),
                    UsoCfdi = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    LecturaFiscalV9 = table.Column<bool>(type: "bit", nullable: false),
                    EsAnticipo = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV10 = table.Column<bool>(type: "bit", nullable: false),
                    RegimenFiscalEmisor = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    LecturaFiscalV11 = table.Column<bool>(type: "bit", nullable: false),
                    EsCombustible = table.Column<bool>(type: "bit", nullable: false),
                    CombustibleSubtotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    CombustibleIva = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    CombustibleTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    CombustibleConsumos = table.Column<int>(type: "int", nullable: true),
                    CombustibleNoCuadra = table.Column<bool>(type: "bit", nullable: false),
                    CombustibleLeidoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LecturaFiscalV12 = table.Column<bool>(type: "bit", nullable: false),
                    LecturaFiscalV18 = table.Column<bool>(type: "bit", nullable: false),
                    RutaArchivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Intentos = table.Column<int>(type: "int", nullable: false),
                    UltimoError = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CargadoDalrirenUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EsCancelado = table.Column<bool>(type: "bit", nullable: false),
                    FechaDeteccionCancelacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FechaCancelacionSat = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EstatusAdd = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    EstatusAddRevisadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EstatusSatRevisadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    EstatusSatIntentoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cfdis", x => x.Id);
                });

            // Each downloaded constancia keeps its PDF in the row. A company may have several
            // rows, and the (EmpresaId, DescargadaUtc) index below orders them by download time.
            // The key to Empresas is added at the end of Up.
            migrationBuilder.CreateTable(
                name: "ConstanciasFiscales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    DescargadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    Pdf = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    TamanoBytes = table.Column<int>(type: "int", nullable: false),
                    ObligacionesLeidasUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConstanciasFiscales", x => x.Id);
                });

            // A declaration is unique per company, Familia and NumeroOperacion (index below),
            // while several may share Ejercicio and Periodo, which have a separate non-unique
            // index. ImporteACargo is required with two decimals. The key to Empresas is added at
            // the end of Up.
            migrationBuilder.CreateTable(
                name: "DeclaracionesSat",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Familia = table.Column<int>(type: "int", nullable: false),
                    NumeroOperacion = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    TipoDeclaracion = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Periodo = table.Column<int>(type: "int", nullable: false),
                    FechaPresentacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ImporteACargo = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LineaCaptura = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    EstadoPago = table.Column<int>(type: "int", nullable: false),
                    EstatusSat = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    AvisoDocumentos = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    IngresosLeidos = table.Column<int>(type: "int", nullable: false),
                    IngresosLeidosUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IngresosMotivo = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    IngresosLectorVersion = table.Column<int>(type: "int", nullable: true),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    PrimeraVezUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ActualizadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeclaracionesSat", x => x.Id);
                });

            // Created right after DeclaracionesSat, so its foreign key can be declared inline.
            migrationBuilder.CreateTable(
                name: "DocumentosDeclaracion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DeclaracionSatId = table.Column<int>(type: "int", nullable: false),
                    TipoDocumento = table.Column<int>(type: "int", nullable: false),
                    Pdf = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    TamanoBytes = table.Column<int>(type: "int", nullable: false),
                    DescargadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentosDeclaracion", x => x.Id);
                    // Cascade: deleting a declaration deletes its PDFs. The unique
                    // (DeclaracionSatId, TipoDocumento) index below allows one PDF per type.
                    table.ForeignKey(
                        name: "FK_DocumentosDeclaracion_DeclaracionesSat_DeclaracionSatId",
                        column: x => x.DeclaracionSatId,
                        principalTable: "DeclaracionesSat",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Income lines of a declaration. Orden is unique per declaration (index below), so two
            // lines cannot share a position; the invoice counts are nullable.
            migrationBuilder.CreateTable(
                name: "IngresosDeclaracion",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DeclaracionSatId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Concepto = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Orden = table.Column<int>(type: "int", nullable: false),
                    FacturasVigentes = table.Column<int>(type: "int", nullable: true),
                    FacturasCanceladas = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IngresosDeclaracion", x => x.Id);
                    // Cascade: the lines are deleted with their declaration.
                    table.ForeignKey(
                        name: "FK_IngresosDeclaracion_DeclaracionesSat_DeclaracionSatId",
                        column: x => x.DeclaracionSatId,
                        principalTable: "DeclaracionesSat",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Companies, with Rfc unique through the index below. The certificate bytes, key bytes
            // and key password text are nullable, so a row can exist without them. ResponsableId
            // points to Usuarios with Restrict; that key is added at the end of Up because
            // Usuarios is created later and itself points back here.
            migrationBuilder.CreateTable(
                name: "Empresas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Rfc = table.Column<string>(type: "nvarchar(13)", maxLength: 13, nullable: false),
                    RazonSocial = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                    CertificadoCer = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    LlavePrivadaKey = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    PasswordLlaveCifrada = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    GuidEmpresaDalriren = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    TipoDocumentoDalriren = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Activa = table.Column<bool>(type: "bit", nullable: false),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    BasesContables = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: true),
                    ResponsableId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Empresas", x => x.Id);
                });

            // Accounting envíos, one per company and Folio by the unique index below, the same
            // pair GuardarAsync matches on. Motivo and NombreArchivo are NOT NULL, which is why
            // GuardarAsync stores "" for a null value; EstatusTexto may be null, and TipoEnvio is
            // a single character.
            migrationBuilder.CreateTable(
                name: "EnviosContabilidad",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    Periodo = table.Column<int>(type: "int", nullable: false),
                    TipoArchivo = table.Column<int>(type: "int", nullable: false),
                    TipoEnvio = table.Column<string>(type: "nvarchar(1)", maxLength: 1, nullable: false),
                    FechaRecepcion = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Estatus = table.Column<int>(type: "int", nullable: false),
                    EstatusTexto = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: true),
                    Folio = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    Motivo = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    NombreArchivo = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    PrimeraVezUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ActualizadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EnviosContabilidad", x => x.Id);
                    // Cascade: deleting a company deletes its envíos, and, through the key added
                    // at the end of Up, their acuses too.
                    table.ForeignKey(
                        name: "FK_EnviosContabilidad_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // No surrogate Id: the composite key below identifies each row.
            migrationBuilder.CreateTable(
                name: "EvaluacionesPendientes",
                columns: table => new
                {
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Fuente = table.Column<int>(type: "int", nullable: false),
                    UltimaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Exito = table.Column<bool>(type: "bit", nullable: false),
                    Mensaje = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    // One row per company and Fuente. A second insert for the same pair fails, so
                    // the row has to be updated in place.
                    table.PrimaryKey("PK_EvaluacionesPendientes", x => new { x.EmpresaId, x.Fuente });
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_EvaluacionesPendientes_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Download lots. IdsPaquetesSat, UuidFolio and UltimoError are unbounded text,
            // FiltroEstadoComprobante is optional, and the (EmpresaId, Estado) index below serves
            // lookups by company and state.
            migrationBuilder.CreateTable(
                name: "Lotes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    FechaInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FechaFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    IdSolicitudSat = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    IdsPaquetesSat = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    FiltroEstadoComprobante = table.Column<int>(type: "int", nullable: true),
                    Modalidad = table.Column<int>(type: "int", nullable: false),
                    UuidFolio = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UltimoError = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Lotes", x => x.Id);
                    // Cascade: a company's lots are deleted with it. Cfdis points to Lotes with no
                    // delete action, because Cfdis already cascades from Empresas directly.
                    table.ForeignKey(
                        name: "FK_Lotes_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Obligations read from a constancia. Each row points both to its company and to the
            // constancia it came from; FechaInicio and Familia are optional.
            migrationBuilder.CreateTable(
                name: "ObligacionesFiscales",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    ConstanciaFiscalId = table.Column<int>(type: "int", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    FechaInicio = table.Column<DateOnly>(type: "date", nullable: true),
                    Familia = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ObligacionesFiscales", x => x.Id);
                    // No delete action: a constancia that still has obligations cannot be deleted
                    // on its own. A cascade here would give SQL Server a second cascade path from
                    // Empresas to this table, which it refuses.
                    table.ForeignKey(
                        name: "FK_ObligacionesFiscales_ConstanciasFiscales_ConstanciaFiscalId",
                        column: x => x.ConstanciaFiscalId,
                        principalTable: "ConstanciasFiscales",
                        principalColumn: "Id");
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_ObligacionesFiscales_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Compliance opinions, with their PDF in the row and EstatusSat and ValorSat as
            // required text. The unique index below is on EmpresaId, Institucion, Mes and Sentido.
            migrationBuilder.CreateTable(
                name: "OpinionesCumplimiento",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Institucion = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: false),
                    EstatusSat = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    ValorSat = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Sentido = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    Folio = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DescargadaUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    Pdf = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    TamanoBytes = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpinionesCumplimiento", x => x.Id);
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_OpinionesCumplimiento_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Recurring tasks of a company. DiaSemana, Dia and MesInicio are nullable, while
            // Frecuencia, DiasAnticipacion and Activo are required. Pendientes points here without
            // a delete action.
            migrationBuilder.CreateTable(
                name: "RecurrentesDespacho",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Titulo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Severidad = table.Column<int>(type: "int", nullable: false),
                    Frecuencia = table.Column<int>(type: "int", nullable: false),
                    DiaSemana = table.Column<int>(type: "int", nullable: true),
                    Dia = table.Column<int>(type: "int", nullable: true),
                    MesInicio = table.Column<int>(type: "int", nullable: true),
                    DiasAnticipacion = table.Column<int>(type: "int", nullable: false),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreadoPorUsuarioId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecurrentesDespacho", x => x.Id);
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_RecurrentesDespacho_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // DIOT import splits, keyed by company, year, month, accounting base and supplier code
            // through the unique index below; Iva keeps two decimals.
            migrationBuilder.CreateTable(
                name: "RepartosImportacionDiot",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    BaseContable = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Anio = table.Column<int>(type: "int", nullable: false),
                    Mes = table.Column<int>(type: "int", nullable: false),
                    CodigoProveedor = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    Iva = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ModificadoPorId = table.Column<int>(type: "int", nullable: true),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RepartosImportacionDiot", x => x.Id);
                    // Restrict: a company that still has rows here cannot be deleted, which also
                    // blocks every cascade that deleting it would start.
                    table.ForeignKey(
                        name: "FK_RepartosImportacionDiot_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Portal attempts. TipoDocumento defaults to 1 for inserts that leave it out.
            // Ejercicio and the period range are nullable, and
            // ServicioContabilidadElectronicaPortal treats a null or non-positive Ejercicio as the
            // previous and current years. Mensaje is capped at 1000 characters.
            migrationBuilder.CreateTable(
                name: "IntentosPortalSat",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    TipoDocumento = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    Origen = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IniciadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UsoNavegador = table.Column<bool>(type: "bit", nullable: false),
                    TerminadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PasoFallido = table.Column<int>(type: "int", nullable: true),
                    Mensaje = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ConstanciaFiscalId = table.Column<int>(type: "int", nullable: true),
                    OpinionCumplimientoId = table.Column<int>(type: "int", nullable: true),
                    Ejercicio = table.Column<int>(type: "int", nullable: true),
                    PeriodoDesde = table.Column<int>(type: "int", nullable: true),
                    PeriodoHasta = table.Column<int>(type: "int", nullable: true),
                    EjercicioDesde = table.Column<int>(type: "int", nullable: true),
                    SolicitadoPorUsuarioId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IntentosPortalSat", x => x.Id);
                    // No delete action toward ConstanciasFiscales: an attempt keeps blocking the
                    // constancia's delete, since a cascade would add a second path from Empresas.
                    table.ForeignKey(
                        name: "FK_IntentosPortalSat_ConstanciasFiscales_ConstanciaFiscalId",
                        column: x => x.ConstanciaFiscalId,
                        principalTable: "ConstanciasFiscales",
                        principalColumn: "Id");
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_IntentosPortalSat_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No delete action toward OpinionesCumplimiento, for the same two-path reason.
                    table.ForeignKey(
                        name: "FK_IntentosPortalSat_OpinionesCumplimiento_OpinionCumplimientoId",
                        column: x => x.OpinionCumplimientoId,
                        principalTable: "OpinionesCumplimiento",
                        principalColumn: "Id");
                });

            // Join table of companies and support users. The key to Usuarios is added at the end
            // of Up because Usuarios is created later.
            migrationBuilder.CreateTable(
                name: "EmpresasApoyo",
                columns: table => new
                {
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes each company–user pair unique and leads with
                    // EmpresaId.
                    table.PrimaryKey("PK_EmpresasApoyo", x => new { x.EmpresaId, x.UsuarioId });
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_EmpresasApoyo_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per alert send, with its counts. The unique index below allows one row per
            // user, Fecha and Tipo, except rows with Tipo 3, which the filter leaves free to
            // repeat. The key to Usuarios is added at the end of Up.
            migrationBuilder.CreateTable(
                name: "EnviosAviso",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    Fecha = table.Column<DateOnly>(type: "date", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Error = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Vencidos = table.Column<int>(type: "int", nullable: false),
                    VencenHoy = table.Column<int>(type: "int", nullable: false),
                    Proximos = table.Column<int>(type: "int", nullable: false),
                    Nuevos = table.Column<int>(type: "int", nullable: false),
                    Equipo = table.Column<int>(type: "int", nullable: false),
                    SinResponsable = table.Column<int>(type: "int", nullable: false),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EnviosAviso", x => x.Id);
                });

            // Teams. Nombre and SupervisorId are each unique (indexes below), so a user supervises
            // at most one team. SupervisorId points to Usuarios, but that key is added at the end
            // of Up because Usuarios in turn points back here.
            migrationBuilder.CreateTable(
                name: "Equipos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Nombre = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    SupervisorId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Equipos", x => x.Id);
                });

            // Users. Rol defaults to 1 for inserts that leave it out. NombreUsuario is unique,
            // while Correo is unique only where it is not null, so any number of users may have no
            // mail. TelefonoE164 is unbounded text, unlike Telefono, and RowVersion is a nullable
            // byte column.
            migrationBuilder.CreateTable(
                name: "Usuarios",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    NombreUsuario = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    Nombre = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Apellidos = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Puesto = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Correo = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    Telefono = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    TelefonoE164 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Rol = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    Protegido = table.Column<bool>(type: "bit", nullable: false),
                    EquipoId = table.Column<int>(type: "int", nullable: true),
                    EmpresaPredeterminadaId = table.Column<int>(type: "int", nullable: true),
                    FrecuenciaAvisos = table.Column<int>(type: "int", nullable: false),
                    AvisosBaja = table.Column<bool>(type: "bit", nullable: false),
                    AvisosMedia = table.Column<bool>(type: "bit", nullable: false),
                    UltimoResumenUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AvisosVistosUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PosicionMenu = table.Column<int>(type: "int", nullable: false),
                    MenuEncogido = table.Column<bool>(type: "bit", nullable: false),
                    FiltrosOcultos = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "varbinary(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Usuarios", x => x.Id);
                    // SetNull: deleting a company clears EmpresaPredeterminadaId for its users
                    // instead of deleting them.
                    table.ForeignKey(
                        name: "FK_Usuarios_Empresas_EmpresaPredeterminadaId",
                        column: x => x.EmpresaPredeterminadaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // SetNull: deleting a team leaves its members with a null EquipoId.
                    table.ForeignKey(
                        name: "FK_Usuarios_Equipos_EquipoId",
                        column: x => x.EquipoId,
                        principalTable: "Equipos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Per-company pending items. Clave is unique per company and Tipo only among rows
            // whose Estado is not 3 (filtered index below), so rows with Estado 3 may repeat a
            // key. Vencimiento and PospuestoHasta are plain dates, and RecurrenteId and
            // ResponsableId are optional links.
            migrationBuilder.CreateTable(
                name: "Pendientes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    EmpresaId = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Ejercicio = table.Column<int>(type: "int", nullable: true),
                    Periodo = table.Column<int>(type: "int", nullable: true),
                    Motivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    Severidad = table.Column<int>(type: "int", nullable: false),
                    Vencimiento = table.Column<DateOnly>(type: "date", nullable: true),
                    PospuestoHasta = table.Column<DateOnly>(type: "date", nullable: true),
                    PrimeraVezUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UltimaVezVistoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ResueltoPorUsuarioId = table.Column<int>(type: "int", nullable: true),
                    ResueltoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CerradoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Estado = table.Column<int>(type: "int", nullable: false),
                    Clave = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Titulo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Enlace = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                    RecurrenteId = table.Column<int>(type: "int", nullable: true),
                    ResponsableId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Pendientes", x => x.Id);
                    // Cascade from Empresas.
                    table.ForeignKey(
                        name: "FK_Pendientes_Empresas_EmpresaId",
                        column: x => x.EmpresaId,
                        principalTable: "Empresas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No delete action: a recurring task that still has pending items cannot be
                    // deleted, since a cascade would be a second path from Empresas.
                    table.ForeignKey(
                        name: "FK_Pendientes_RecurrentesDespacho_RecurrenteId",
                        column: x => x.RecurrenteId,
                        principalTable: "RecurrentesDespacho",
                        principalColumn: "Id");
                    // No delete action: a user who is still ResponsableId of a pending item cannot
                    // be deleted.
                    table.ForeignKey(
                        name: "FK_Pendientes_Usuarios_ResponsableId",
                        column: x => x.ResponsableId,
                        principalTable: "Usuarios",
                        principalColumn: "Id");
                });

            // Saved table layouts. The unique (UsuarioId, Pagina) index below allows one row per
            // user and page, whatever Vista holds.
            migrationBuilder.CreateTable(
                name: "PreferenciasTabla",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    Pagina = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Vista = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    ColumnasExtra = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ColumnasOcultas = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    ActualizadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PreferenciasTabla", x => x.Id);
                    // Cascade: a user's preferences are deleted with the user.
                    table.ForeignKey(
                        name: "FK_PreferenciasTabla_Usuarios_UsuarioId",
                        column: x => x.UsuarioId,
                        principalTable: "Usuarios",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Hours logged against a pending item. Horas is decimal(5,2), so it holds at most
            // 999.99: 7.5 is stored as 7.50, while 1000 does not fit. UsuarioId has no foreign
            // key, and NombreUsuario keeps the name on each row.
            migrationBuilder.CreateTable(
                name: "HorasPendiente",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PendienteClienteId = table.Column<int>(type: "int", nullable: false),
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    NombreUsuario = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Fecha = table.Column<DateOnly>(type: "date", nullable: false),
                    Horas = table.Column<decimal>(type: "decimal(5,2)", precision: 5, scale: 2, nullable: false),
                    Nota = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                    CreadoUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ModificadoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HorasPendiente", x => x.Id);
                    // Cascade: hours are deleted with their pending item, which in turn cascades
                    // from Empresas.
                    table.ForeignKey(
                        name: "FK_HorasPendiente_Pendientes_PendienteClienteId",
                        column: x => x.PendienteClienteId,
                        principalTable: "Pendientes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes on foreign-key columns let cascades and joins find child rows without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ActividadesPendiente_PendienteClienteId",
                table: "ActividadesPendiente",
                column: "PendienteClienteId");

            // Orders list updates by time.
            migrationBuilder.CreateIndex(
                name: "IX_ActualizacionesEfos_FechaUtc",
                table: "ActualizacionesEfos",
                column: "FechaUtc");

            // This unique pair backs the rule of one acuse per type and envío.
            migrationBuilder.CreateIndex(
                name: "IX_AcusesContabilidad_EnvioContabilidadId_Tipo",
                table: "AcusesContabilidad",
                columns: new[] { "EnvioContabilidadId", "Tipo" },
                unique: true);

            // Finds the tax lines of one CFDI.
            migrationBuilder.CreateIndex(
                name: "IX_CfdiImpuestos_CfdiDescargadoId",
                table: "CfdiImpuestos",
                column: "CfdiDescargadoId");

            // Finds the tax lines of one relation.
            migrationBuilder.CreateIndex(
                name: "IX_CfdiImpuestosDR_CfdiRelacionId",
                table: "CfdiImpuestosDR",
                column: "CfdiRelacionId");

            migrationBuilder.CreateIndex(
                name: "IX_CfdiRelaciones_CfdiDescargadoId",
                table: "CfdiRelaciones",
                column: "CfdiDescargadoId");

            // Lets the code find which CFDIs relate to a given UUID.
            migrationBuilder.CreateIndex(
                name: "IX_CfdiRelaciones_UuidRelacionado",
                table: "CfdiRelaciones",
                column: "UuidRelacionado");

            // Unique per company, not across companies: rows (1, U) and (2, U) can both exist for
            // the same UUID U, but a second (1, U) is refused.
            migrationBuilder.CreateIndex(
                name: "IX_Cfdis_EmpresaId_Uuid",
                table: "Cfdis",
                columns: new[] { "EmpresaId", "Uuid" },
                unique: true);

            // Serves queries by load Estado across all companies.
            migrationBuilder.CreateIndex(
                name: "IX_Cfdis_Estado",
                table: "Cfdis",
                column: "Estado");

            // Finds the CFDIs of one lot.
            migrationBuilder.CreateIndex(
                name: "IX_Cfdis_LoteDescargaId",
                table: "Cfdis",
                column: "LoteDescargaId");

            // Serves lookups of a company's constancias in download order.
            migrationBuilder.CreateIndex(
                name: "IX_ConstanciasFiscales_EmpresaId_DescargadaUtc",
                table: "ConstanciasFiscales",
                columns: new[] { "EmpresaId", "DescargadaUtc" });

            // Non-unique: several declarations may share the same company, Familia, Ejercicio and
            // Periodo.
            migrationBuilder.CreateIndex(
                name: "IX_DeclaracionesSat_EmpresaId_Familia_Ejercicio_Periodo",
                table: "DeclaracionesSat",
                columns: new[] { "EmpresaId", "Familia", "Ejercicio", "Periodo" });

            // Unique: a NumeroOperacion may appear only once per company and Familia.
            migrationBuilder.CreateIndex(
                name: "IX_DeclaracionesSat_EmpresaId_Familia_NumeroOperacion",
                table: "DeclaracionesSat",
                columns: new[] { "EmpresaId", "Familia", "NumeroOperacion" },
                unique: true);

            // One PDF per declaration and TipoDocumento.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentosDeclaracion_DeclaracionSatId_TipoDocumento",
                table: "DocumentosDeclaracion",
                columns: new[] { "DeclaracionSatId", "TipoDocumento" },
                unique: true);

            // One EFOS row per RFC, so inserting a second row with the same RFC fails.
            migrationBuilder.CreateIndex(
                name: "IX_Efos_Rfc",
                table: "Efos",
                column: "Rfc",
                unique: true);

            // Lets the Restrict check on deleting a user find the companies that name that user as
            // responsible.
            migrationBuilder.CreateIndex(
                name: "IX_Empresas_ResponsableId",
                table: "Empresas",
                column: "ResponsableId");

            // One company per RFC.
            migrationBuilder.CreateIndex(
                name: "IX_Empresas_Rfc",
                table: "Empresas",
                column: "Rfc",
                unique: true);

            // The composite key leads with EmpresaId, so lookups by user need this separate index.
            migrationBuilder.CreateIndex(
                name: "IX_EmpresasApoyo_UsuarioId",
                table: "EmpresasApoyo",
                column: "UsuarioId");

            // Orders alert sends by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_EnviosAviso_CreadoUtc",
                table: "EnviosAviso",
                column: "CreadoUtc");

            // Filtered unique index: the rule covers only rows whose Tipo is not 3.
            migrationBuilder.CreateIndex(
                name: "IX_EnviosAviso_UsuarioId_Fecha_Tipo",
                table: "EnviosAviso",
                columns: new[] { "UsuarioId", "Fecha", "Tipo" },
                unique: true,
                filter: "[Tipo] <> 3");

            // One envío per company and Folio, the pair GuardarAsync uses to match rows.
            migrationBuilder.CreateIndex(
                name: "IX_EnviosContabilidad_EmpresaId_Folio",
                table: "EnviosContabilidad",
                columns: new[] { "EmpresaId", "Folio" },
                unique: true);

            // Team names are unique.
            migrationBuilder.CreateIndex(
                name: "IX_Equipos_Nombre",
                table: "Equipos",
                column: "Nombre",
                unique: true);

            // A user can supervise only one team.
            migrationBuilder.CreateIndex(
                name: "IX_Equipos_SupervisorId",
                table: "Equipos",
                column: "SupervisorId",
                unique: true);

            // Serves lookups of hours by date alone.
            migrationBuilder.CreateIndex(
                name: "IX_HorasPendiente_Fecha",
                table: "HorasPendiente",
                column: "Fecha");

            migrationBuilder.CreateIndex(
                name: "IX_HorasPendiente_PendienteClienteId",
                table: "HorasPendiente",
                column: "PendienteClienteId");

            // Orders hours by user, then date, for lookups of one user's hours.
            migrationBuilder.CreateIndex(
                name: "IX_HorasPendiente_UsuarioId_Fecha",
                table: "HorasPendiente",
                columns: new[] { "UsuarioId", "Fecha" });

            // Positions are unique within each declaration.
            migrationBuilder.CreateIndex(
                name: "IX_IngresosDeclaracion_DeclaracionSatId_Orden",
                table: "IngresosDeclaracion",
                columns: new[] { "DeclaracionSatId", "Orden" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_IntentosPortalSat_ConstanciaFiscalId",
                table: "IntentosPortalSat",
                column: "ConstanciaFiscalId");

            // Serves a company's attempts in creation order.
            migrationBuilder.CreateIndex(
                name: "IX_IntentosPortalSat_EmpresaId_CreadoUtc",
                table: "IntentosPortalSat",
                columns: new[] { "EmpresaId", "CreadoUtc" });

            // Serves lookups of attempts by company, document type and origin, ordered by creation
            // time.
            migrationBuilder.CreateIndex(
                name: "IX_IntentosPortalSat_EmpresaId_TipoDocumento_Origen_CreadoUtc",
                table: "IntentosPortalSat",
                columns: new[] { "EmpresaId", "TipoDocumento", "Origen", "CreadoUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_IntentosPortalSat_OpinionCumplimientoId",
                table: "IntentosPortalSat",
                column: "OpinionCumplimientoId");

            // Logs are looked up by company and Tipo here, and by time in the next index.
            migrationBuilder.CreateIndex(
                name: "IX_Logs_EmpresaId_Tipo",
                table: "Logs",
                columns: new[] { "EmpresaId", "Tipo" });

            migrationBuilder.CreateIndex(
                name: "IX_Logs_TimestampUtc",
                table: "Logs",
                column: "TimestampUtc");

            // Finds a company's lots in a given state.
            migrationBuilder.CreateIndex(
                name: "IX_Lotes_EmpresaId_Estado",
                table: "Lotes",
                columns: new[] { "EmpresaId", "Estado" });

            migrationBuilder.CreateIndex(
                name: "IX_ObligacionesFiscales_ConstanciaFiscalId",
                table: "ObligacionesFiscales",
                column: "ConstanciaFiscalId");

            migrationBuilder.CreateIndex(
                name: "IX_ObligacionesFiscales_EmpresaId",
                table: "ObligacionesFiscales",
                column: "EmpresaId");

            // One opinion per company, Institucion, Mes and Sentido.
            migrationBuilder.CreateIndex(
                name: "IX_OpinionesCumplimiento_EmpresaId_Institucion_Mes_Sentido",
                table: "OpinionesCumplimiento",
                columns: new[] { "EmpresaId", "Institucion", "Mes", "Sentido" },
                unique: true);

            // Finds a company's pending items by state.
            migrationBuilder.CreateIndex(
                name: "IX_Pendientes_EmpresaId_Estado",
                table: "Pendientes",
                columns: new[] { "EmpresaId", "Estado" });

            // Filtered on Estado <> 3: outside state 3, only one row may have a given company,
            // Tipo and Clave.
            migrationBuilder.CreateIndex(
                name: "IX_Pendientes_EmpresaId_Tipo_Clave",
                table: "Pendientes",
                columns: new[] { "EmpresaId", "Tipo", "Clave" },
                unique: true,
                filter: "[Estado] <> 3");

            migrationBuilder.CreateIndex(
                name: "IX_Pendientes_RecurrenteId",
                table: "Pendientes",
                column: "RecurrenteId");

            // Finds a user's pending items by state.
            migrationBuilder.CreateIndex(
                name: "IX_Pendientes_ResponsableId_Estado",
                table: "Pendientes",
                columns: new[] { "ResponsableId", "Estado" });

            // Filtered on Estado = 1, unlike Pendientes, which filters on Estado <> 3: uniqueness
            // holds only among rows in state 1.
            migrationBuilder.CreateIndex(
                name: "IX_PendientesInstalacion_Tipo_Clave",
                table: "PendientesInstalacion",
                columns: new[] { "Tipo", "Clave" },
                unique: true,
                filter: "[Estado] = 1");

            // One preference row per user and page.
            migrationBuilder.CreateIndex(
                name: "IX_PreferenciasTabla_UsuarioId_Pagina",
                table: "PreferenciasTabla",
                columns: new[] { "UsuarioId", "Pagina" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_RecurrentesDespacho_EmpresaId",
                table: "RecurrentesDespacho",
                column: "EmpresaId");

            // Five-column unique key for the import splits.
            migrationBuilder.CreateIndex(
                name: "IX_RepartosImportacionDiot_EmpresaId_Anio_Mes_BaseContable_CodigoProveedor",
                table: "RepartosImportacionDiot",
                columns: new[] { "EmpresaId", "Anio", "Mes", "BaseContable", "CodigoProveedor" },
                unique: true);

            // Filtered unique index: null mails are excluded, so uniqueness applies only to rows
            // that have an address.
            migrationBuilder.CreateIndex(
                name: "IX_Usuarios_Correo",
                table: "Usuarios",
                column: "Correo",
                unique: true,
                filter: "[Correo] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Usuarios_EmpresaPredeterminadaId",
                table: "Usuarios",
                column: "EmpresaPredeterminadaId");

            migrationBuilder.CreateIndex(
                name: "IX_Usuarios_EquipoId",
                table: "Usuarios",
                column: "EquipoId");

            // Login names are unique.
            migrationBuilder.CreateIndex(
                name: "IX_Usuarios_NombreUsuario",
                table: "Usuarios",
                column: "NombreUsuario",
                unique: true);

            // The keys from here on are added after every table exists, for tables created before
            // their target. Deleting a pending item deletes its activities.
            migrationBuilder.AddForeignKey(
                name: "FK_ActividadesPendiente_Pendientes_PendienteClienteId",
                table: "ActividadesPendiente",
                column: "PendienteClienteId",
                principalTable: "Pendientes",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Completes the cascade chain Empresas → EnviosContabilidad → AcusesContabilidad.
            migrationBuilder.AddForeignKey(
                name: "FK_AcusesContabilidad_EnviosContabilidad_EnvioContabilidadId",
                table: "AcusesContabilidad",
                column: "EnvioContabilidadId",
                principalTable: "EnviosContabilidad",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a CFDI deletes its tax lines.
            migrationBuilder.AddForeignKey(
                name: "FK_CfdiImpuestos_Cfdis_CfdiDescargadoId",
                table: "CfdiImpuestos",
                column: "CfdiDescargadoId",
                principalTable: "Cfdis",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Completes the cascade chain Cfdis → CfdiRelaciones → CfdiImpuestosDR.
            migrationBuilder.AddForeignKey(
                name: "FK_CfdiImpuestosDR_CfdiRelaciones_CfdiRelacionId",
                table: "CfdiImpuestosDR",
                column: "CfdiRelacionId",
                principalTable: "CfdiRelaciones",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a CFDI deletes its relations.
            migrationBuilder.AddForeignKey(
                name: "FK_CfdiRelaciones_Cfdis_CfdiDescargadoId",
                table: "CfdiRelaciones",
                column: "CfdiDescargadoId",
                principalTable: "Cfdis",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a company deletes its CFDIs and, through the keys above, their taxes and
            // relations.
            migrationBuilder.AddForeignKey(
                name: "FK_Cfdis_Empresas_EmpresaId",
                table: "Cfdis",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // No delete action: a lot with CFDIs cannot be deleted on its own. A cascade here
            // would make Empresas → Lotes → Cfdis a second path next to Empresas → Cfdis, which
            // SQL Server refuses.
            migrationBuilder.AddForeignKey(
                name: "FK_Cfdis_Lotes_LoteDescargaId",
                table: "Cfdis",
                column: "LoteDescargaId",
                principalTable: "Lotes",
                principalColumn: "Id");

            // Cascade from Empresas to constancias.
            migrationBuilder.AddForeignKey(
                name: "FK_ConstanciasFiscales_Empresas_EmpresaId",
                table: "ConstanciasFiscales",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade from Empresas; DocumentosDeclaracion and IngresosDeclaracion follow through
            // their own cascades.
            migrationBuilder.AddForeignKey(
                name: "FK_DeclaracionesSat_Empresas_EmpresaId",
                table: "DeclaracionesSat",
                column: "EmpresaId",
                principalTable: "Empresas",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict: a user who is ResponsableId of a company cannot be deleted. This key is
            // added here because Empresas was created before Usuarios.
            migrationBuilder.AddForeignKey(
                name: "FK_Empresas_Usuarios_ResponsableId",
                table: "Empresas",
                column: "ResponsableId",
                principalTable: "Usuarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Deleting a user removes that user's support links.
            migrationBuilder.AddForeignKey(
                name: "FK_EmpresasApoyo_Usuarios_UsuarioId",
                table: "EmpresasApoyo",
                column: "UsuarioId",
                principalTable: "Usuarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Deleting a user removes that user's alert send records.
            migrationBuilder.AddForeignKey(
                name: "FK_EnviosAviso_Usuarios_UsuarioId",
                table: "EnviosAviso",
                column: "UsuarioId",
                principalTable: "Usuarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict: a user who supervises a team cannot be deleted while the team exists. This
            // key closes the Equipos–Usuarios cycle, so it waits until both tables exist.
            migrationBuilder.AddForeignKey(
                name: "FK_Equipos_Usuarios_SupervisorId",
                table: "Equipos",
                column: "SupervisorId",
                principalTable: "Usuarios",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The keys added at the end of Up are dropped first. With them gone, every remaining
            // key is inline, and the table order below drops each child before its parent.
            migrationBuilder.DropForeignKey(
                name: "FK_ActividadesPendiente_Pendientes_PendienteClienteId",
                table: "ActividadesPendiente");

            migrationBuilder.DropForeignKey(
                name: "FK_AcusesContabilidad_EnviosContabilidad_EnvioContabilidadId",
                table: "AcusesContabilidad");

            migrationBuilder.DropForeignKey(
                name: "FK_CfdiImpuestos_Cfdis_CfdiDescargadoId",
                table: "CfdiImpuestos");

            migrationBuilder.DropForeignKey(
                name: "FK_CfdiImpuestosDR_CfdiRelaciones_CfdiRelacionId",
                table: "CfdiImpuestosDR");

            migrationBuilder.DropForeignKey(
                name: "FK_CfdiRelaciones_Cfdis_CfdiDescargadoId",
                table: "CfdiRelaciones");

            migrationBuilder.DropForeignKey(
                name: "FK_Cfdis_Empresas_EmpresaId",
                table: "Cfdis");

            migrationBuilder.DropForeignKey(
                name: "FK_Cfdis_Lotes_LoteDescargaId",
                table: "Cfdis");

            migrationBuilder.DropForeignKey(
                name: "FK_ConstanciasFiscales_Empresas_EmpresaId",
                table: "ConstanciasFiscales");

            migrationBuilder.DropForeignKey(
                name: "FK_DeclaracionesSat_Empresas_EmpresaId",
                table: "DeclaracionesSat");

            migrationBuilder.DropForeignKey(
                name: "FK_Empresas_Usuarios_ResponsableId",
                table: "Empresas");

            migrationBuilder.DropForeignKey(
                name: "FK_EmpresasApoyo_Usuarios_UsuarioId",
                table: "EmpresasApoyo");

            migrationBuilder.DropForeignKey(
                name: "FK_EnviosAviso_Usuarios_UsuarioId",
                table: "EnviosAviso");

            migrationBuilder.DropForeignKey(
                name: "FK_Equipos_Usuarios_SupervisorId",
                table: "Equipos");

            // Dropped before Pendientes, which it points to inline.
            migrationBuilder.DropTable(
                name: "HorasPendiente");

            migrationBuilder.DropTable(
                name: "PreferenciasTabla");

            // Dropped before Usuarios, RecurrentesDespacho and Empresas, its inline targets.
            migrationBuilder.DropTable(
                name: "Pendientes");

            // Dropped after PreferenciasTabla and Pendientes, and before Equipos and Empresas,
            // which it points to.
            migrationBuilder.DropTable(
                name: "Usuarios");

            // Dropped only after Usuarios, whose inline EquipoId key points here.
            migrationBuilder.DropTable(
                name: "Equipos");

            migrationBuilder.DropTable(
                name: "EnviosAviso");

            migrationBuilder.DropTable(
                name: "EmpresasApoyo");

            // Dropped before OpinionesCumplimiento and ConstanciasFiscales, its inline targets.
            migrationBuilder.DropTable(
                name: "IntentosPortalSat");

            migrationBuilder.DropTable(
                name: "RepartosImportacionDiot");

            // Dropped after Pendientes, which pointed here.
            migrationBuilder.DropTable(
                name: "RecurrentesDespacho");

            migrationBuilder.DropTable(
                name: "OpinionesCumplimiento");

            // Dropped before ConstanciasFiscales, which goes further down.
            migrationBuilder.DropTable(
                name: "ObligacionesFiscales");

            migrationBuilder.DropTable(
                name: "Lotes");

            migrationBuilder.DropTable(
                name: "EvaluacionesPendientes");

            migrationBuilder.DropTable(
                name: "EnviosContabilidad");

            // Dropped after every table with an inline key to Empresas.
            migrationBuilder.DropTable(
                name: "Empresas");

            migrationBuilder.DropTable(
                name: "IngresosDeclaracion");

            migrationBuilder.DropTable(
                name: "DocumentosDeclaracion");

            // Dropped after IngresosDeclaracion and DocumentosDeclaracion, which point to it.
            migrationBuilder.DropTable(
                name: "DeclaracionesSat");

            migrationBuilder.DropTable(
                name: "ConstanciasFiscales");

            // Cfdis, CfdiRelaciones, CfdiImpuestosDR and CfdiImpuestos had only keys that were
            // dropped at the start, so their order here is free.
            migrationBuilder.DropTable(
                name: "Cfdis");

            migrationBuilder.DropTable(
                name: "CfdiRelaciones");

            migrationBuilder.DropTable(
                name: "CfdiImpuestosDR");

            migrationBuilder.DropTable(
                name: "CfdiImpuestos");

            // Its key to EnviosContabilidad was dropped at the start, so it may go after that
            // table.
            migrationBuilder.DropTable(
                name: "AcusesContabilidad");

            migrationBuilder.DropTable(
                name: "ActividadesPendiente");

            // The remaining tables have no keys to other tables.
            migrationBuilder.DropTable(
                name: "PendientesInstalacion");

            migrationBuilder.DropTable(
                name: "Logs");

            migrationBuilder.DropTable(
                name: "Efos");

            migrationBuilder.DropTable(
                name: "ConfiguracionesJob");

            // The last table; after this, the schema built by Up is gone together with all its
            // data.
            migrationBuilder.DropTable(
                name: "ActualizacionesEfos");
        }
    }
}
