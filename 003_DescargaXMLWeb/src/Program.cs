using System.Net.Http;
using System.Linq;
using ARSoftware.Cfdi.DescargaMasiva;
using DescargaXML.Core.Actualizaciones;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Avisos;
using DescargaXML.Core.Reportes.EstadoCuenta;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.BuzonTributario;
using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Contabilizacion;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Efos;
using DescargaXML.Core.Empresas;
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Exportacion;
using DescargaXML.Core.Facilidades;
using Pelterio.Actualizaciones.Cliente.Http;
using DescargaXML.Core.Certificados;
using DescargaXML.Core.Instalacion;
using DescargaXML.Web.Legal;
using DescargaXML.Core.Licencias;
using DescargaXML.Core.Dominio;
using Pelterio.Licencias.Cliente.Firma;
using Pelterio.Licencias.Cliente.Http;
using Pelterio.Licencias.Cliente.Huella;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Anticipos;
using DescargaXML.Core.Reportes.Ieps;
using DescargaXML.Core.Reportes.Relacionados;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Word;
using DescargaXML.Core.Impuestos.Diot;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Infonavit;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Reportes.Nomina;
using DescargaXML.Core.Respaldos;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Retenciones;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using DescargaXML.Core.Validaciones;
using DescargaXML.Core.Validaciones.Nomina;
using DescargaXML.Core.VisorSat;
using DescargaXML.PortalSat;
using DescargaXML.Sat;
using DescargaXML.Dalriren;
using DescargaXML.Web;
using DescargaXML.Web.Mcp;
using Hangfire;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
// Read eagerly here because the browser path and the diagnostic fallback are needed before the
// container is built. A missing section yields the defaults of a new instance.
var opcionesPortalSat = builder.Configuration.GetSection("PortalSat").Get<OpcionesPortalSat>()
                        ?? new OpcionesPortalSat();
// Set on the process environment before any service starts, so a Playwright browser launched later
// in this process sees it. A null CarpetaNavegador removes the variable instead of setting it.
Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", opcionesPortalSat.CarpetaNavegador);
if (string.IsNullOrWhiteSpace(opcionesPortalSat.CarpetaDiagnostico))
{
    opcionesPortalSat.CarpetaDiagnostico = Path.Combine(builder.Environment.ContentRootPath,
        "diagnostico-portal");
}
builder.Services.Configure<OpcionesPortalSat>(builder.Configuration.GetSection("PortalSat"));
// PostConfigure runs after every Configure, so a CarpetaDiagnostico set in the section is kept.
// Only a blank one gets the fallback, for example "<ContentRoot>/diagnostico-portal".
builder.Services.PostConfigure<OpcionesPortalSat>(o =>
{
    if (string.IsNullOrWhiteSpace(o.CarpetaDiagnostico)) o.CarpetaDiagnostico = opcionesPortalSat.CarpetaDiagnostico;
});

// Llave maestra: vive en una variable de entorno, NUNCA en el repositorio.
// Cifra archivos (AlmacenArchivosDisco) y secretos en BD (FIEL, e.firma, DALRIREN).
var llaveMaestra = Environment.GetEnvironmentVariable("DESCARGAXML_MASTER_KEY")
    ?? throw new InvalidOperationException(
        "Falta la variable de entorno DESCARGAXML_MASTER_KEY (32 bytes en base64).");
// Built by hand, before the container exists, because CargadorInstalacion.Aplicar needs it below.
// The same instance is then registered, so instalacion.json and the services use one key.
var protector = new AesGcmSecretProtector(llaveMaestra);
builder.Services.AddSingleton<ISecretProtector>(protector);
// La llave maestra activa es la de la variable de entorno; los secretos en BD
// indican en LlaveClave cuales cifro; quienes cifran lo indexan con ella.
builder.Services.AddSingleton(new LlaveMaestraActual(llaveMaestra));

// Configuración local (instalacion.json junto al agente): cadena de SQL Server,
// rol y raíz de almacén. Precede a la BD; se carga ANTES del DbContext.
var ubicacionInstalacion = new UbicacionInstalacion(Path.Combine(builder.Environment.ContentRootPath,
    "instalacion.json"));
// Rewrites builder.Configuration from instalacion.json, so it must stay ahead of every read of the
// "AppDb" connection string.
CargadorInstalacion.Aplicar(builder.Configuration, ubicacionInstalacion, protector);
builder.Services.AddSingleton(ubicacionInstalacion);
// Componentes legales: términos y condiciones (se crean solos los faltantes).
builder.Services.AddSingleton<ServicioComponentesLegales>();

// Interceptor que archiva los binarios de los PDF (BD → disco) antes de guardar.
builder.Services.AddSingleton<InterceptorPdfAlmacen>();
// Vida Scoped: cada petición usa su propio DbContext + pool de (hasta 5) conexiones.
// El interceptor es singleton → se inyecta como perezoso para no acoplar DI.
builder.Services.AddDbContext<AppDbContext>((sp, opciones) => ConfiguracionSqlServer
        .UsarBaseApp(opciones, builder.Configuration)
        .AddInterceptors(sp.GetRequiredService<InterceptorPdfAlmacen>()),
    ServiceLifetime.Scoped, ServiceLifetime.Scoped);
// Claves del Data Protection de ASP.NET (cookie de autenticación) en la BD: cualquier
// agente del ring descifra la sesión del otro (consistencia tras reinicio o con
// varios agentes; también en SQLite). La app ya persiste en esta base.
builder.Services.AddDataProtection().SetApplicationName("ControlAgent")
    .PersistKeysToDbContext<AppDbContext>();

// Hangfire persistido en la misma base (almacenamiento Data Compatibility 180); con la base local
// SQLite de prueba, en memoria.
builder.Services.AddHangfire(configuracion => configuracion
    .SetDataCompatibilityLevel(Hangfire.CompatibilityLevel.Version_180)
    .UseSimpleAssemblyNameTypeSerializer()
    .UseRecommendedSerializerSettings()
    .UseStorage<JobStorage>(ConfiguracionSqlServer.EsSqlite(builder.Configuration)
        ? new Hangfire.InMemory.InMemoryStorage()
        : new Hangfire.SqlServer.SqlServerStorage(builder.Configuration.GetConnectionString("AppDb"))));

// ProcesarJobs=false deja el dashboard vivo pero sin servidor de Hangfire (el otro
// agente del ring cubre los jobs recurrentes).
if (builder.Configuration.GetValue("Hangfire:ProcesarJobs", defaultValue: true))
{
    // Each AddHangfireServer starts its own server that listens only on its listed queues. A job
    // sent to a queue that is not listed is not picked up by this process.
    builder.Services.AddHangfireServer(opciones =>
    {
        opciones.ServerName = "general";
        opciones.Queues = ["default"];
    });
    builder.Services.AddHangfireServer(opciones =>
    {
        opciones.ServerName = "exportacion";
        opciones.Queues = ["exportacion"];
        // A single worker makes this queue's jobs run one at a time within this process. "general"
        // keeps Hangfire's default worker count.
        opciones.WorkerCount = 1;
    });
    builder.Services.AddHangfireServer(opciones =>
    {
        opciones.ServerName = "portal-sat";
        opciones.Queues = ["portal-sat"];
        opciones.WorkerCount = 1;
    });
    builder.Services.AddHangfireServer(opciones =>
    {
        opciones.ServerName = "pendientes";
        opciones.Queues = ["pendientes"];
        opciones.WorkerCount = 1;
    });
    builder.Services.AddHangfireServer(opciones =>
    {
        opciones.ServerName = "avisos";
        opciones.Queues = ["avisos"];
        opciones.WorkerCount = 1;
    });
}

// Operación contra SQL Server centralizada (DALRIREN).
// Contraseña por variable de entorno (secreto); host/puerto/base por configuración.
builder.Services.Configure<DalrirenOptions>(opciones =>
{
    builder.Configuration.GetSection("Dalriren").Bind(opciones);
    // Assigned after Bind, so the environment variable always overrides any Password in the "Dalriren"
    // section. When the variable is missing, the value is an empty string, not null.
    opciones.Password = Environment.GetEnvironmentVariable("DESCARGAXML_DALRIREN_PASSWORD") ?? "";
});
// HttpClient nombrado para la sesión DALRIREN.
builder.Services.AddHttpClient("dalriren");
// Singleton: los cookies de login DALRIREN viven a lo largo de los requests (HttpOnly).
builder.Services.AddSingleton<IDalrirenSession>(sp => new DalrirenSession(
    sp.GetRequiredService<IHttpClientFactory>().CreateClient("dalriren"),
    sp.GetRequiredService<IOptions<DalrirenOptions>>()));

// Documentos DALRIREN (pólizas/catálogos XML): envía el lote y lo entrega al callback.
builder.Services.AddHttpClient<IDalrirenDocumentos, DalrirenDocumentos>();
// Consulta de estatus de CFDI en el SAT (30 s por petición).
builder.Services.AddHttpClient<IConsultaEstatusSat, ConsultaEstatusSat>(c => c.Timeout = TimeSpan.FromSeconds(30));
// Descarga directa desde la fuente pública del gobierno.
builder.Services.AddHttpClient<IDescargaListaEfos, DescargaListaEfosHttp>(c => c.Timeout = TimeSpan.FromMinutes(3));
// Impuestos IVA: determinación, cierre, factor anual, decisiones y pedimentos.
builder.Services.AddScoped<ServicioDeterminacionIva>();
builder.Services.AddScoped<ServicioCierreIva>();
builder.Services.AddScoped<ServicioFactorAnualIva>();
builder.Services.AddScoped<ServicioDecisionesIva>();
builder.Services.AddScoped<ServicioPedimentosIva>();
// Cruce DALRIREN + DIOT: padrón de calificación, la DIOT federal
// por firma y el reparto mensual de la prorrata CFDI de importación entre los
// PDFs de Despacho. Sin flujo desde terceros.
builder.Services.AddScoped<ServicioTercerosDiot>();
builder.Services.AddScoped<ServicioDiot>();
builder.Services.AddScoped<ServicioRepartoImportacion>();
// Lista EFOS del SAT (artículos 69 y 69-B del CFF).
builder.Services.AddScoped<ServicioListaEfos>();
// Actualización programada y manual de la lista EFOS (captura directa del SAT).
builder.Services.AddScoped<ActualizacionEfosJob>();
// Catálogo/migración/revisión/respaldo de columnas del almacén.
builder.Services.AddScoped<MigracionAlmacenJob>();
// Plazo del catálogo y retiro de documentos VIGENTES sin estatus.
builder.Services.AddScoped<PlazoDocumentosJob>();
// Purga de la bitácora diaria por plazo del catálogo.
builder.Services.AddScoped<PlazoLogsJob>();
// Etapa de revisión y etapa de vaciado: planificación
// diaria, lote continuo de la pasada nocturna y respaldo de columnas.
builder.Services.AddScoped<RevisionAlmacenJob>();
builder.Services.AddScoped<VaciadoAlmacenJob>();
builder.Services.AddScoped<RetiroColumnasJob>();
// Caché compartida: DALRIREN (60 s) y RFC de sucursal por venta (60 s).
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<ISondaConexionSql, SondaConexionSql>();
// Avisos de instalación: lector local del log del servicio actualizador (disco).
builder.Services.AddSingleton<ILectorServicioActualizador, LectorServicioActualizador>();
builder.Services.AddSingleton<IReiniciadorApp, ReiniciadorApp>();
builder.Services.AddSingleton<ILectorAdd, LectorAddSql>();
builder.Services.AddSingleton<ILectorEmpresasDalriren, LectorEmpresasDalriren>();
builder.Services.AddSingleton<ILectorContabilidad, LectorContabilidadSql>();
builder.Services.AddScoped<SincronizadorEstatusAdd>();
// A factory is used so the batch size from "EstatusAdd:TamanoLote" (default 500) reaches the
// constructor. A non-numeric value makes resolution throw.
builder.Services.AddScoped<SincronizacionEstatusAddJob>(sp => new SincronizacionEstatusAddJob(
    sp.GetRequiredService<AppDbContext>(),
    sp.GetRequiredService<SincronizadorEstatusAdd>(),
    builder.Configuration.GetValue<int>("EstatusAdd:TamanoLote", 500)));
builder.Services.Configure<OpcionesEstatusSat>(builder.Configuration.GetSection("EstatusSat"));
builder.Services.Configure<OpcionesVerificarLotes>(builder.Configuration.GetSection("VerificarLotes"));
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddScoped<VerificacionEstatusSatJob>();
// Almacén de archivos (CFDI del XML y PDFs) en disco, por RFC. Interfaz
// `IAlmacenArchivos` lista para agregar S3 enchufable después.
builder.Services.AddSingleton(_ => new AlmacenArchivosDisco(
    Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["Almacen:Raiz"] ?? "almacen")));
// One AlmacenArchivosDisco instance backs both interfaces and FormatoAnalisisDespacho, so readers
// and writers share the same root.
builder.Services.AddSingleton<IAlmacenArchivos>(sp => sp.GetRequiredService<AlmacenArchivosDisco>());
builder.Services.AddSingleton<IAlmacenArchivosEscritura>(sp => sp.GetRequiredService<AlmacenArchivosDisco>());
// Takes Raiz from the same store instance, so both always point at the same folder.
builder.Services.AddSingleton(sp => new FormatoAnalisisDespacho(
    sp.GetRequiredService<AlmacenArchivosDisco>().Raiz));
// Respaldo de archivos del almacén, escribe directo a la carpeta UNC.
builder.Services.AddScoped<DocumentosAlmacen>();
builder.Services.Configure<OpcionesRespaldos>(builder.Configuration.GetSection("Respaldos"));
builder.Services.AddScoped<ServicioRespaldos>();
// Con la base local SQLite de prueba, la copia la hace SQLite; con SQL Server, BACKUP DATABASE.
if (ConfiguracionSqlServer.EsSqlite(builder.Configuration))
    builder.Services.AddScoped<IEjecutorRespaldoSql, EjecutorRespaldoSqlite>();
else
    builder.Services.AddScoped<IEjecutorRespaldoSql, EjecutorRespaldoSql>();
builder.Services.AddScoped<RespaldoManualJob>();
// Eliminación asíncrona de empresas (carpetas + filas, por lotes).
builder.Services.AddScoped<ServicioEliminacionEmpresa>();
builder.Services.AddScoped<EliminacionEmpresaJob>();
builder.Services.AddScoped<VerificacionLlaveMaestra>();
builder.Services.AddScoped<CargadorDalriren>();
builder.Services.AddScoped<ServicioEmpresaPredeterminada>();
builder.Services.AddScoped<PreferenciasTablaServicio>();
builder.Services.AddScoped<ServicioUsuarios>();
builder.Services.AddScoped<PerfilFiscalEmpresaServicio>();
builder.Services.AddScoped<ServicioInicioSesion>();
builder.Services.AddScoped<ServicioSegundoFactor>();
builder.Services.AddScoped<ConsultaBitacoraSeguridad>();
builder.Services.AddSingleton<SegundoPaso>();
builder.Services.AddSingleton<AltaTotp>();
builder.Services.AddSingleton<LimitadorIntentosIp>();
builder.Services.AddScoped<ServicioEquipos>();
builder.Services.AddScoped<ServicioAsignacion>();
// Exportación (entregable Excel + XML + PDF).
builder.Services.AddScoped<DescargaIndividualCfdi>();
builder.Services.AddSingleton(_ => new CarpetaExportaciones(
    Path.Combine(builder.Environment.ContentRootPath, "exportaciones-temp")));
builder.Services.AddSingleton(_ => new CarpetaCargas(
    Path.Combine(builder.Environment.ContentRootPath, "cargas-temp")));
builder.Services.AddScoped<ExportadorCfdi>();
builder.Services.AddScoped<ServicioExportaciones>();
builder.Services.AddScoped<GenerarExportacionJob>();
builder.Services.AddScoped<LimpiadorExportacionesJob>();
builder.Services.AddScoped<ServicioEmpresas>();
builder.Services.AddScoped<ImportadorXml>();
builder.Services.AddScoped<DescargaXML.Core.Servicios.ConfiguracionJobService>();
// Resumen del almacén y descarga de faltantes.
builder.Services.AddScoped<ResumenAlmacen>();
builder.Services.AddScoped<FaltantesPdf>();
// Recuperación de PDFs por vuelta manual.
builder.Services.AddScoped<RecuperacionPdf>();
// Descarga SAT: solicitud por Web Service.
builder.Services.AddScoped<DescargaXML.Core.Servicios.SincronizacionSatJob>();

// Refresco de la tabla maestra de lotes.
builder.Services.AddScoped<VerificarLotesEnProcesoJob>();
builder.Services.AddScoped<CargaAlVincularAddJob>();
builder.Services.AddScoped<RevalidacionContableJob>();
builder.Services.AddScoped<SolicitudManualTodasJob>();
builder.Services.AddScoped<SincronizacionCanceladosJob>();
builder.Services.AddScoped<ReprocesoFiscalV18Job>();
builder.Services.AddScoped<ServicioObligaciones>();
builder.Services.AddScoped<ServicioCargaManual>();
builder.Services.AddScoped<LecturaObligacionesJob>();
// Regímenes fiscales.
builder.Services.AddScoped<ServicioRegimenes>();
builder.Services.AddScoped<LecturaRegimenesJob>();
builder.Services.AddScoped<ServicioIngresosDeclaracion>();
builder.Services.AddScoped<LecturaIngresosDeclaracionJob>();
builder.Services.AddScoped<ServicioAvisosInfonavit>();
builder.Services.AddScoped<ServicioValoresInfonavit>();
builder.Services.AddScoped<ValidadorAmortizaciones>();
builder.Services.AddScoped<ServicioValidaciones>();
// Portal SAT: constancia de situación fiscal.
builder.Services.AddSingleton<ClientePortalSat>();
// The three portal interfaces resolve to this one singleton, so they share its state.
builder.Services.AddSingleton<IClientePortalSat>(sp => sp.GetRequiredService<ClientePortalSat>());
builder.Services.AddSingleton<IClienteBuzonImss>(sp => sp.GetRequiredService<ClientePortalSat>());
builder.Services.AddSingleton<IClienteBuzonTributario>(sp => sp.GetRequiredService<ClientePortalSat>());
// Intentos de acceso programados: reintento de captura fallida a media noche.
builder.Services.Configure<OpcionesIntentosPortalSat>(builder.Configuration.GetSection("PortalSat"));
builder.Services.AddSingleton<IEsperaPortalSat, EsperaPortalSat>();
builder.Services.AddScoped<ServicioIntentosPortalSat>();
builder.Services.AddScoped<ConsultaBitacoraPortal>();
builder.Services.AddScoped<ServicioPrimeraDescarga>();
// Últimos movimientos de cada empresa sin flujo aún.
builder.Services.AddSingleton<RegistroActualizacionesPendientes>();
builder.Services.AddSingleton<RegistroReevaluacionesProgramadas>();
builder.Services.AddScoped<IAvisoPendientes, AvisoPendientesHangfire>();
builder.Services.AddScoped<IngresosCobrados>();
builder.Services.AddScoped<ServicioExclusiones>();
builder.Services.AddScoped<IEmpresasDelUsuario, EmpresasDelUsuarioPorAsignacion>();
builder.Services.AddScoped<ServicioActualizacionPendientes>();
builder.Services.AddScoped<ConsultaPendientes>();
builder.Services.AddScoped<DetallePendientesLista>();
builder.Services.AddScoped<ServicioPendientes>();
builder.Services.AddScoped<ServicioPendientesInstalacion>();
builder.Services.AddScoped<EvaluacionPendientesJob>();
// Resolved together as IEnumerable, in the order they are registered here.
builder.Services.AddScoped<IFuenteInstalacion, FuenteListaEfos>();
builder.Services.AddScoped<IFuenteInstalacion, FuenteActualizaciones>();
builder.Services.AddScoped<IFuenteInstalacion, FuenteAlmacen>();
builder.Services.AddScoped<IFuenteInstalacion, FuenteCorreo>();
builder.Services.AddScoped<IFuenteInstalacion, FuenteServicioActualizador>();
// Certificado HTTPS: certificado del host + requisito de instalación.
builder.Services.AddScoped<ServicioCertificadoHttps>();
builder.Services.AddScoped<IFuenteInstalacion, FuenteCertificadoHttps>();
// Conector Claude: consumidores, tokens de larga vida y bitácora.
builder.Services.AddScoped<ServicioConfiguracionMcp>();
builder.Services.AddScoped<ServicioTokensPersonalesMcp>();
builder.Services.AddScoped<ServicioBitacoraMcp>();
// Empresas conectadas vía OAuth entran al mismo cupo,
// lista y revocación que los tokens personales.
builder.Services.AddScoped<GestorConexionesMcp>();
// Resolves to the same scoped GestorConexionesMcp instance, so OAuth connections and personal
// tokens share one object per scope.
builder.Services.AddScoped<IConexionesClaudeOAuth>(s => s.GetRequiredService<GestorConexionesMcp>());
// Pending-item sources are enumerated in registration order. Adding a source means adding a line
// here.
builder.Services.AddScoped<IFuentePendientes, FuenteDeclaraciones>();
builder.Services.AddScoped<IFuentePendientes, FuenteOpiniones>();
builder.Services.AddScoped<IFuentePendientes, FuenteDocumentosVigentes>();
builder.Services.AddScoped<IFuentePendientes, FuenteContabilizacion>();
builder.Services.AddScoped<IFuentePendientes, FuenteErroresTecnicos>();
builder.Services.AddScoped<IFuentePendientes, FuenteCancelacionesTardias>();
builder.Services.AddScoped<IFuentePendientes, FuenteContabilidadElectronica>();
builder.Services.AddScoped<IFuentePendientes, FuenteVisorSat>();
builder.Services.AddScoped<IFuentePendientes, FuenteEfos>();
builder.Services.AddScoped<IFuentePendientes, FuenteAnticipos>();
builder.Services.AddScoped<IFuentePendientes, FuenteFacilidades>();
builder.Services.AddScoped<IFuentePendientes, FuenteBuzonTributario>();
builder.Services.AddScoped<IFuentePendientes, FuenteAmortizacionInfonavit>();
builder.Services.AddScoped<IFuentePendientes, FuenteIngresosDeclarados>();
builder.Services.AddScoped<IFuentePendientes, FuenteValidaciones>();
builder.Services.AddScoped<IFuentePendientes, FuenteIeps>();
builder.Services.AddScoped<IFuentePendientes, FuenteNomina>();
builder.Services.AddScoped<ServicioValidacionesNomina>();
// Informe de despacho: entregables del mes.
builder.Services.AddScoped<ServicioManuales>();
builder.Services.AddScoped<ServicioRecurrentes>();
builder.Services.AddScoped<ServicioHoras>();
builder.Services.AddScoped<ReporteHoras>();
builder.Services.AddScoped<DespachoRecurrentesJob>();
builder.Services.AddScoped<ServicioConstancias>();
builder.Services.AddScoped<ServicioDeclaraciones>();
// The concrete type is registered first and the interface maps to it, so within one scope both
// names return the same instance.
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioConstancias>());
builder.Services.AddScoped<ServicioOpiniones>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioOpiniones>());
builder.Services.AddScoped<IDetectorNominaImss, DetectorNominaImss>();
builder.Services.AddScoped<ServicioOpinionesImss>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioOpinionesImss>());
builder.Services.AddScoped<ServicioDeclaracionesPortal>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioDeclaracionesPortal>());
builder.Services.AddScoped<ServicioDiotPortal>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioDiotPortal>());
builder.Services.AddScoped<ServicioDeclaracionAnualPortal>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioDeclaracionAnualPortal>());
builder.Services.AddScoped<ServicioContabilidadElectronicaPortal>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioContabilidadElectronicaPortal>());
builder.Services.AddScoped<ServicioContabilidadElectronica>();
builder.Services.AddScoped<ContabilidadElectronicaJob>();
builder.Services.AddScoped<ServicioVisorSatPortal>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioVisorSatPortal>());
builder.Services.AddScoped<ServicioVisorSat>();
builder.Services.AddScoped<ServicioBuzonTributario>();
builder.Services.AddScoped<IDocumentoPortalSat>(sp => sp.GetRequiredService<ServicioBuzonTributario>());
builder.Services.AddScoped<ConsultaBuzonTributario>();
builder.Services.AddScoped<ServicioEfos>();
builder.Services.AddScoped<ServicioConfiguracionCorreo>();
builder.Services.AddScoped<AvisosCorreoJob>();
builder.Services.AddScoped<ServicioCampana>();
// Cola y reintentos siguen en la BD; el medio de envío se define al arrancar
// (ambiente DEV sin procesador: la carpeta del agente es el buzón).
builder.Services.AddSingleton<IEnviadorCorreo>(EnviadorCorreoSeleccion.Crear(
    builder.Configuration["Avisos:CarpetaCorreos"],
    builder.Configuration.GetValue("Hangfire:ProcesarJobs", defaultValue: true)));
// Licenciamiento: firma offline Ed25519 (clave pública en
// el verificador) + las variantes "servidor de licencias" y huella de máquina.
builder.Services.Configure<OpcionesLicenciamiento>(builder.Configuration.GetSection("Licenciamiento"));
var urlLicencias = builder.Configuration["Licenciamiento:UrlServidor"]
                   ?? new OpcionesLicenciamiento().UrlServidor;
if (!urlLicencias.EndsWith('/')) urlLicencias += "/";
builder.Services.AddHttpClient<ClienteLicencias>(c =>
{
    c.BaseAddress = new Uri(urlLicencias);
    c.Timeout = TimeSpan.FromSeconds(30);
});
builder.Services.AddSingleton(VerificadorLicencias.Produccion());
// Huella hasheada y fija por máquina (una sola vez): no cambia con trabajo masivo.
builder.Services.AddSingleton<IProveedorHuella, ProveedorHuellaUnaVez>();
builder.Services.AddSingleton<CacheLicencia>();
// Candado del agente: copia persistente del último token válido;
// contador local de arranques mientras no se activa el licenciamiento.
builder.Services.AddSingleton<ContadorFuncionamiento>();
builder.Services.AddSingleton<CandadoLicencia>();
// Latido periódico con el servidor de licencias.
builder.Services.AddHostedService<LatidoLicenciaService>();
builder.Services.AddScoped<ServicioLicencia>();
builder.Services.AddScoped<IEstadoLicencia>(sp => sp.GetRequiredService<ServicioLicencia>());
builder.Services.AddScoped<AvisosLicencia>();
builder.Services.AddScoped<RenovacionLicenciaJob>();
// Parámetros globales centralizados por el servidor:
// consulta y aviso de versiones mínimas; sin service key degrada solo la red.
builder.Services.AddHttpClient<ClienteActualizaciones>(c =>
{
    // Uses the same normalized base URL as the licence client, trailing slash included.
    c.BaseAddress = new Uri(urlLicencias);
    c.Timeout = TimeSpan.FromSeconds(30);
});
// The credential is read through a delegate only when needed, from the ServicioLicencia of the
// same scope.
builder.Services.AddScoped<IConsultaActualizaciones>(sp
    => new ServicioActualizacionesAgente(
        ct => sp.GetRequiredService<ServicioLicencia>().LeerCredencialAsync(ct),
        sp.GetRequiredService<ClienteActualizaciones>()));
// Registro remoto de solicitudes de actualización (201 del servidor).
builder.Services.AddScoped<SolicitudesActualizacion>();
builder.Services.AddScoped<IRegistroSolicitud>(sp =>
    sp.GetRequiredService<SolicitudesActualizacion>());
builder.Services.AddScoped<VisorSatJob>();
builder.Services.AddScoped<IntentoPortalSatJob>();
builder.Services.AddScoped<LotePortalSatJob>();
builder.Services.AddScoped<PrimeraDescargaPortalJob>();
builder.Services.AddScoped<ConstanciaFiscalJob>();
builder.Services.AddScoped<OpinionCumplimientoJob>();
builder.Services.AddScoped<OpinionImssJob>();
builder.Services.AddScoped<BuzonTributarioJob>();
builder.Services.AddScoped<DeclaracionesMensualesJob>();
builder.Services.AddScoped<DiotMensualJob>();
builder.Services.AddScoped<DeclaracionAnualJob>();
builder.Services.AddScoped<IntentoConstanciaJob>();
builder.Services.AddCfdiDescargaMasivaServices();
builder.Services.AddScoped<ISatDescargaMasivaClient, SatDescargaMasivaClient>();
builder.Services.AddScoped<SolicitanteDescarga>();
builder.Services.AddScoped<ISatRetencionesClient, SatRetencionesClient>();
builder.Services.AddScoped<SolicitanteRetenciones>();
builder.Services.AddScoped<VerificadorRetenciones>();
builder.Services.AddScoped<DescargadorRetenciones>();
builder.Services.AddScoped<CargadorRetencionesAdd>();
builder.Services.AddScoped<VerificarLotesRetencionesJob>();
builder.Services.AddScoped<RetencionesMensualJob>();
builder.Services.AddScoped<RetencionesCanceladasAnualJob>();
builder.Services.AddScoped<EncadenadorMetadata>();
builder.Services.AddScoped<VerificadorDescarga>();
builder.Services.AddScoped<DescargadorPaquete>();
builder.Services.AddScoped<ReporteIvaPorPeriodo>();
builder.Services.AddScoped<ReporteIngresosEgresos>();
builder.Services.AddScoped<ListaContrapartes>();
builder.Services.AddScoped<ServicioReporteNomina>();
builder.Services.AddScoped<TableroEmpresa>();
builder.Services.AddScoped<FachadaEmpresasMcp>();
builder.Services.AddScoped<FachadaCfdiMcp>();
builder.Services.AddScoped<FachadaReportesMcp>();
builder.Services.AddScoped<FachadaCruceContableMcp>();
builder.Services.AddScoped<FachadaValidacionesMcp>();
builder.Services.AddScoped<FachadaEfosMcp>();
builder.Services.AddScoped<FachadaPendientesMcp>();
builder.Services.AddScoped<FachadaHorasMcp>();
builder.Services.AddScoped<FachadaDocumentosMcp>();
builder.Services.AddScoped<FachadaSituacionFiscalMcp>();
builder.Services.AddScoped<ResolutorBaseAnalisis>();
builder.Services.AddScoped<ConsultaContable>();
builder.Services.AddScoped<FachadaAnalisisFinancieroMcp>();
builder.Services.AddScoped<ValidadorAjustesAnalisis>();
builder.Services.AddScoped<ServicioWordAnalisis>();
builder.Services.AddScoped<EnlacesTxtPolizas>();
builder.Services.AddScoped<FachadaPortalMcp>();
builder.Services.AddScoped<ReporteConciliacionDalriren>();
builder.Services.AddScoped<IBasesContablesEmpresa, BasesContablesEmpresa>();
builder.Services.AddScoped<ServicioContabilidadesEmpresa>();
builder.Services.AddScoped<IEncoladorRevalidacionContable, EncoladorRevalidacionHangfire>();
builder.Services.AddScoped<ReporteContabilizacion>();
builder.Services.AddScoped<PrecedentesContables>();
builder.Services.AddScoped<ServicioArmadoPolizas>();
builder.Services.AddScoped<RegistroGeneracionesPolizas>();
builder.Services.AddScoped<RegistroGeneracionesAltas>();
builder.Services.AddScoped<ServicioAltasCatalogos>();
builder.Services.AddScoped<BancosEmpresa>();
builder.Services.AddScoped<ServicioPorContabilizar>();
builder.Services.AddScoped<ServicioConciliacionBancaria>();
builder.Services.AddScoped<FachadaContabilizacionMcp>();
// Cruce contable DALRIREN ⟷ portal SAT.
builder.Services.AddScoped<CruceContable>();
// Estados financieros desde DALRIREN: balanza + mayor para Analisis.docx:
// base del periodo 0 sin flujo, mes del ano de embarque con fallback.
builder.Services.AddScoped<EstadosFinancieros>();
// Revisión contable estructurada para el agente IA (continuidad y
// saldos finales e iniciales).
builder.Services.AddScoped<RevisionContable>();
builder.Services.AddScoped<ReporteIngresosDeclarados>();
builder.Services.AddScoped<ReporteEstadoCuenta>();
builder.Services.AddScoped<ReporteEstadoCuentaFacturas>();
builder.Services.AddScoped<ReporteAnticipos>();
builder.Services.AddScoped<ReporteRevisionIeps>();
builder.Services.AddScoped<ReporteDocumentosRelacionados>();

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(opciones =>
    {
        opciones.LoginPath = "/Login";
        opciones.AccessDeniedPath = "/SinAcceso";
        // A session lasts 8 hours.
        opciones.ExpireTimeSpan = TimeSpan.FromHours(8);
        opciones.Cookie.Name = ".ControlAgent.Sesion";
        opciones.Cookie.HttpOnly = true;
        // Lax sends the cookie on top-level navigation from other sites, but not on cross-site
        // POST or embedded requests.
        opciones.Cookie.SameSite = SameSiteMode.Lax;
        // SameAsRequest: con HTTPS activo el navegador envía la Secure y con HTTP no
        // (uso inicial y LAN). Nunca None/Always sin HTTPS: los navegadores lo
        // descartan en silencio y el login deja al usuario siempre en /Login.
        opciones.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        // Runs on every request that carries the session cookie and can reject the principal
        // before the page runs.
        opciones.Events.OnValidatePrincipal = ValidadorSesion.ValidarAsync;
    });

// Antiforgery en cookies propias del agente (sin prefijo .AspNetCore); el cliente
// manda el token en la cabecera X-CSRF-TOKEN. Páginas Razor y API comparten la cookie.
builder.Services.AddAntiforgery(o =>
{
    o.Cookie.Name = ".ControlAgent.Antiforgery";
    o.Cookie.HttpOnly = true;
    o.Cookie.SameSite = SameSiteMode.Lax;
    o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
});

builder.Services.AddHttpContextAccessor();
// Seguridad por rol, hibrida: roles del principal (JWT o cookie) o, en
// navegador sin roles, lectura DALRIREN en vivo. Las API usan
// `RequireAuthorization("Administradores")` directamente.
builder.Services.AddSingleton<IAuthorizationHandler, ManejadorAdministrador>();
builder.Services.AddAuthorization(Politicas.Configurar);
// Servidor MCP sin estado sobre HTTP con su catálogo; la conexión OAuth va aparte.
builder.Services.AddMcpServer().WithHttpTransport(o => o.Stateless = true).AgregarCatalogoMcp();
builder.Services.AgregarOAuthMcp(builder.Configuration);
// This filter is added globally, so it runs on every Razor Page.
builder.Services.AddRazorPages().AddMvcOptions(o => o.Filters.Add<FiltroEmpresaNoPermitida>());

var app = builder.Build();
// This filter is kept in Hangfire's static global list and applies to every job this process
// performs, including those enqueued below. It lives for the whole process, so it takes the scope
// factory instead of scoped services, and it can only be created once the provider is built.
GlobalJobFilters.Filters.Add(new FiltroLicenciaHangfire(
    app.Services.GetRequiredService<IServiceScopeFactory>()));

using (var alcance = app.Services.CreateScope())
{
    // This context belongs to the startup scope and is disposed when the block ends.
    var db = alcance.ServiceProvider.GetRequiredService<AppDbContext>();
    // Migraciones automáticas sin límite corto: en SQL Server lento algunas
    // superan los 30 s por comando y abortaban el arranque.
    db.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));
    // The finally block restores the provider default (null) even when a migration throws. The
    // later startup queries on this same context then do not inherit the 10-minute limit, and the
    // exception still stops startup.
    try
    {
        // Runs first in this scope because every later step queries or seeds tables that the
        // migrations create.
        if (ConfiguracionSqlServer.EsSqlite(app.Configuration))
            await db.Database.EnsureCreatedAsync();
        else
            await db.Database.MigrateAsync();
    }
    finally
    {
        db.Database.SetCommandTimeout(null);
    }

    // Catálogo de duplicados mercantiles: antes de que el constraint
    // único quite igualdad a esta empresa.
    await IndiceEmpresasAdd.RegistrarDuplicadosAsync(
        db,
        alcance.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Arranque"));
    // Las corridas que quedaron sin terminar al caer el proceso vuelven como
    // canceladas: la empresa no queda ilocalizable y nadie la reintenta.
    await alcance.ServiceProvider.GetRequiredService<ServicioEliminacionEmpresa>().CerrarInterrumpidasAsync();

    var clave = Environment.GetEnvironmentVariable("DESCARGAXML_ADMIN_PASSWORD");
    // The initial user is seeded only when the variable is non-blank. The user name falls back to
    // "admin".
    if (!string.IsNullOrWhiteSpace(clave))
    {
        await SeedUsuarios.EjecutarAsync(db, app.Configuration["AdminInicial:Usuario"] ?? "admin", clave);
    }

    var configuracionJobs = alcance.ServiceProvider.GetRequiredService<DescargaXML.Core.Servicios.ConfiguracionJobService>();
    // The stored configuration rebuilds every recurring schedule at each start, so hours changed
    // and saved in the app survive restarts.
    var configuracion = await configuracionJobs.ObtenerAsync(CancellationToken.None);
    configuracionJobs.ReprogramarJobDiario(configuracion.IntervaloHoras);
    configuracionJobs.ReprogramarJobConstancia(configuracion.HoraConstancia);
    configuracionJobs.ReprogramarJobOpinion(configuracion.HoraOpinion);
    configuracionJobs.ReprogramarJobOpinionImss(configuracion.HoraOpinionImss);
    configuracionJobs.ReprogramarJobBuzonTributario(configuracion.HoraBuzonTributario);
    configuracionJobs.ReprogramarJobDeclaraciones(configuracion.HoraDeclaraciones);
    configuracionJobs.ReprogramarJobDiot(configuracion.HoraDiot);
    configuracionJobs.ReprogramarJobAnual(configuracion.HoraAnual);
    configuracionJobs.ReprogramarJobContabilidadElectronica(configuracion.HoraContabilidadElectronica);
    configuracionJobs.ReprogramarJobPendientes(configuracion.DiaPendientes, configuracion.HoraPendientes);
    configuracionJobs.ReprogramarJobVisorSat(configuracion.DiaVisorSat, configuracion.HoraVisorSat);
    configuracionJobs.ReprogramarJobDespacho(configuracion.HoraDespacho);
    configuracionJobs.ReprogramarJobEfos();
    configuracionJobs.ReprogramarJobPrimeraDescarga();
    configuracionJobs.ReprogramarJobAvisos(configuracion.HoraAvisos);
    // Ensures the licence row exists before the licence job is scheduled and before the renewal
    // below is enqueued.
    await alcance.ServiceProvider.GetRequiredService<ServicioLicencia>().AsegurarFilaAsync(CancellationToken.None);
    configuracionJobs.ReprogramarJobLicencia();
    configuracionJobs.ReprogramarJobMigracionAlmacen();
    configuracionJobs.ReprogramarJobPlazoDocumentos();
    configuracionJobs.ReprogramarJobRevisionAlmacen();
    configuracionJobs.ReprogramarJobVaciadoAlmacen();
    configuracionJobs.ReprogramarJobRetiroColumnas();
    configuracionJobs.ReprogramarJobPlazoLogs();
    configuracionJobs.ReprogramarJobBitacoraMcp();
    // Enqueued on every start without checking for a pending copy. The same holds for the enqueues
    // below and at the end of this block.
    BackgroundJob.Enqueue<MigracionAlmacenJob>(j => j.EjecutarAsync(CancellationToken.None));
    // Diferida y atómica: no estorba al (re)arranque con migraciones y captura.
    BackgroundJob.Enqueue<RetiroColumnasJob>(j => j.EjecutarAsync(CancellationToken.None));
    // Plazos 2026+: renovación sin esperar al cron diario (adelanto inmediato).
    BackgroundJob.Enqueue<RenovacionLicenciaJob>(j => j.EjecutarAsync(CancellationToken.None));
    // Both sides are UTC. For example, a start at 10:00 UTC skips the refresh if any run is
    // recorded after 10:00 UTC the previous day.
    var haceUnDia = DateTime.UtcNow.AddHours(-24);
    var ningunoEnEjecucion = !await db.ActualizacionesEfos
        .AnyAsync(a => a.Estado == EstadoActualizacionEfos.EnEjecucion);
    // A refresh is enqueued only when none is running and none was recorded in the last 24 hours,
    // so frequent restarts do not stack EFOS downloads.
    if (ningunoEnEjecucion
        && !await db.ActualizacionesEfos.AnyAsync(a => a.FechaUtc > haceUnDia))
    {
        BackgroundJob.Enqueue<ActualizacionEfosJob>(j => j.EjecutarAsync(
            OrigenActualizacionEfos.Manual, CancellationToken.None));
    }
    // Reglas de facilidad administrativa: siembra si falta cualquier regla
    // del catálogo y las desactiva si caducaron.
    await SiembraReglasFacilidad.AplicarAsync(db, CancellationToken.None);
    // Catálogo del INFONAVIT: siembra si faltan valores.
    await SiembraValoresInfonavit.AplicarAsync(db, CancellationToken.None);
    // Re-evaluación programada: excluir nóminas y
    // Excel del semanal, en su propia revisión y de una sola vez al arranque.
    var fuentesEvaluadas = await db.EvaluacionesPendientes.Select(x => x.Fuente).Distinct().ToListAsync();
    // Un comprobante genérico TIPO N nunca identifica una nómina: el detector
    // queda activo aunque ya exista el registro de revisión de nóminas.
    var lecturaV9Pendiente = await db.Cfdis.AnyAsync(c => c.RutaArchivo != null
        && ((!c.LecturaFiscalV9 && c.TipoComprobante == "I") || !c.LecturaFiscalV8));
    // Existencia de XML base RFC + recibo de pago. Los
    // PDFs de comprobar salen del XML, no de la cola junior.
    var lecturaV18Pendiente = await db.Cfdis.AnyAsync(c => c.RutaArchivo != null && !c.LecturaFiscalV18);
    // Only CFDIs with a RutaArchivo count toward the V9 and V18 flags. V9 considers only type "I"
    // documents lacking V9, or any document lacking V8.
    var fuentesFaltantes = ArranquePendientes.FuentesSinEvaluar(
        fuentesEvaluadas, lecturaV9Pendiente, lecturaV18Pendiente);
    // When no source has ever been evaluated, the full weekly run covers everything. Otherwise
    // only the missing sources are evaluated.
    if (fuentesEvaluadas.Count == 0)
    {
        BackgroundJob.Enqueue<EvaluacionPendientesJob>(j => j.EjecutarSemanalAsync(CancellationToken.None));
    }
    else if (fuentesFaltantes != FuentePendientes.Ninguna)
    {
        // Ordered by Id so the array stored as the job argument is deterministic. When there are
        // no active companies, nothing is enqueued.
        var empresasActivas = await db.Empresas.Where(e => e.Activa).OrderBy(e => e.Id)
            .Select(e => e.Id).ToArrayAsync();
        if (empresasActivas.Length > 0)
        {
            BackgroundJob.Enqueue<EvaluacionPendientesJob>(j => j.EjecutarAsync(
                empresasActivas, fuentesFaltantes, CancellationToken.None));
        }
    }
    // Same flag that decides whether Hangfire servers were registered above. Without a local
    // server, the installation check is not scheduled from this process.
    if (builder.Configuration.GetValue("Hangfire:ProcesarJobs", defaultValue: true))
    {
        // Delayed 10 minutes so it runs after startup, not during it.
        BackgroundJob.Schedule<EvaluacionPendientesJob>(
            j => j.EjecutarInstalacionAsync(CancellationToken.None),
            TimeSpan.FromMinutes(10));
    }
    // Reprogramación preventiva: si el agente cayó durante la corrida de medianoche, el
    // envío quedó incompleto (no toca trabajo ya hecho) y el reintento nocturno reanuda.
    await alcance.ServiceProvider.GetRequiredService<ServicioIntentosPortalSat>().MarcarInterrumpidosAsync();

    // AddOrUpdate with a fixed id replaces the schedule on every start instead of adding a second
    // one.
    RecurringJob.AddOrUpdate<VerificarLotesEnProcesoJob>(
        "verificar-lotes-en-proceso",
        job => job.EjecutarAsync(CancellationToken.None),
        "*/5 * * * *");
    RecurringJob.AddOrUpdate<VerificarLotesRetencionesJob>(
        "verificar-lotes-retenciones",
        job => job.EjecutarAsync(CancellationToken.None),
        "*/15 * * * *");
    // "0 4 5 * *" runs at 04:00 on day 5 of each month, Mexico time.
    RecurringJob.AddOrUpdate<RetencionesMensualJob>(
        "retenciones-mensual",
        job => job.EjecutarAsync(CancellationToken.None),
        "0 4 5 * *",
        new RecurringJobOptions { TimeZone = HoraMexico.Zona });
    // "0 4 15 1 *" runs at 04:00 on 15 January each year, Mexico time.
    RecurringJob.AddOrUpdate<RetencionesCanceladasAnualJob>(
        "retenciones-canceladas-anual",
        job => job.EjecutarAsync(CancellationToken.None),
        "0 4 15 1 *",
        new RecurringJobOptions { TimeZone = HoraMexico.Zona });
    RecurringJob.AddOrUpdate<LimpiadorExportacionesJob>(
        "limpiar-exportaciones",
        job => job.EjecutarAsync(CancellationToken.None),
        "*/30 * * * *");
    // The old id is removed before ReprogramarJobCancelados runs, so the retired schedule cannot
    // keep firing next to its replacement.
    RecurringJob.RemoveIfExists("sincronizacion-cancelados-mensual");
    configuracionJobs.ReprogramarJobCancelados();
    // Cron.Hourly() fires at minute 0 of every hour.
    RecurringJob.AddOrUpdate<SincronizacionEstatusAddJob>(
        "sincronizacion-estatus-add",
        job => job.EjecutarAsync(CancellationToken.None),
        Cron.Hourly());
    // This entry has no TimeZone option, so Hangfire reads the cron in UTC and it fires at 08:00
    // UTC. The retention jobs above use Mexico time instead.
    RecurringJob.AddOrUpdate<VerificacionEstatusSatJob>(
        "verificacion-estatus-sat-diaria",
        job => job.EjecutarAsync(CancellationToken.None),
        "0 8 * * *");
    BackgroundJob.Enqueue<ReprocesoFiscalV18Job>(job => job.EjecutarAsync(CancellationToken.None));
    BackgroundJob.Enqueue<LecturaObligacionesJob>(job => job.EjecutarAsync(CancellationToken.None));
    BackgroundJob.Enqueue<LecturaRegimenesJob>(job => job.EjecutarAsync(CancellationToken.None));
    BackgroundJob.Enqueue<LecturaIngresosDeclaracionJob>(job => job.EjecutarAsync(CancellationToken.None));
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
    // UseHsts adds the header only to HTTPS responses, and only outside Development.
    app.UseHsts();
}

app.UseMiddleware<EncabezadosSeguridad>();
app.UseMiddleware<RedireccionHttpsLocal>();
// Static files are served here, before authentication, authorization, rate limiting and the
// licence middleware, so none of those apply to these files.
app.UseStaticFiles();
// Redirección permanente de las rutas que indica RedireccionDespacho.
app.Use(async (contexto, siguiente) =>
{
    var destino = RedireccionDespacho.Destino(contexto.Request.Path, contexto.Request.QueryString);
    if (destino is not null)
    {
        // Passing true sends a 301. Browsers cache it, so a target changed later may not reach
        // browsers that already followed it.
        contexto.Response.Redirect(destino, true);
        return;
    }

    await siguiente();
});
// Redirección temporal de las rutas que indica RedireccionConexionIa.
app.Use(async (contexto, siguiente) =>
{
    var destino = RedireccionConexionIa.Destino(contexto.Request.Path, contexto.Request.QueryString);
    if (destino is not null)
    {
        // Passing false sends a 302, which browsers do not cache, so the target can change freely.
        contexto.Response.Redirect(destino, false);
        return;
    }

    await siguiente();
});
// Routing comes after both redirects, so a redirected path never reaches endpoint selection.
app.UseRouting();
app.UseMiddleware<FiltroHangfireRedLocal>();
app.UseMiddleware<MiddlewareEstadoMcp>();
app.UseAuthentication();
app.UseAuthorization();
// Placed after routing and authentication, so endpoint limit metadata and the signed-in user are
// already available to the limiter.
app.UseRateLimiter();
// Runs after authentication and authorization, so HttpContext.User is already set when it
// executes.
app.UseMiddleware<MiddlewareLicencia>();
app.UseMiddleware<MiddlewarePuertasMcp>();
// Mapped after UseAuthentication, so the dashboard's authorization filter sees the authenticated
// user.
app.UseHangfireDashboard("/hangfire", new DashboardOptions { Authorization = [new ConSesionDashboardAuthorizationFilter()] });
app.MapRazorPages();
app.MapearOAuthMcp();

// Blocks until the host shuts down.
app.Run();
