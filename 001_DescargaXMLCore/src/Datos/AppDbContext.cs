/*
 * Exposes the application's entity tables through Entity Framework Core and also stores ASP.NET
 * Core Data Protection keys. The constructor takes options that are already built, so the database
 * provider and connection are chosen by whoever registers the context. Each set is a get-only
 * property that calls Set<T>() on every access. EF Core's convention scan still finds these DbSet
 * properties and adds their entity types to the model, so queries and SaveChanges on any of them
 * share one change tracker per context instance. A single instance is not safe to use from several
 * threads at once.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Datos;

public partial class AppDbContext : DbContext, IDataProtectionKeyContext
{
    /// <summary>
    /// The options are typed as DbContextOptions&lt;AppDbContext&gt;, so a dependency injection
    /// container that holds options for several contexts gives this one only its own configuration.
    /// They pass straight to the base class, which applies the provider and connection settings.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> opciones) : base(opciones) { }
    /// <summary>
    /// An expression-bodied set needs no backing field or setter, so it can never be left null.
    /// Set&lt;T&gt;() returns the set the context keeps for that type, so repeated reads are cheap
    /// and all return the same tracked view.
    /// </summary>
    public DbSet<Empresa> Empresas => Set<Empresa>();
    public DbSet<LoteDescarga> Lotes => Set<LoteDescarga>();
    public DbSet<CfdiDescargado> Cfdis => Set<CfdiDescargado>();
    public DbSet<CfdiImpuesto> CfdiImpuestos => Set<CfdiImpuesto>();
    public DbSet<CfdiRelacion> CfdiRelaciones => Set<CfdiRelacion>();
    public DbSet<CfdiImpuestoDR> CfdiImpuestosDR => Set<CfdiImpuestoDR>();
    /// <summary>
    /// Property names do not always match entity type names; for example, Logs holds LogEvento
    /// rows. Code that calls Set&lt;LogEvento&gt;() directly and code that uses this property reach
    /// the same set either way.
    /// </summary>
    public DbSet<LogEvento> Logs => Set<LogEvento>();
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<CodigoRecuperacion> CodigosRecuperacion => Set<CodigoRecuperacion>();
    public DbSet<Equipo> Equipos => Set<Equipo>();
    public DbSet<EmpresaApoyo> EmpresasApoyo => Set<EmpresaApoyo>();
    public DbSet<PerfilFiscalEmpresa> PerfilesFiscalesEmpresa => Set<PerfilFiscalEmpresa>();
    public DbSet<ConfiguracionJob> ConfiguracionesJob => Set<ConfiguracionJob>();
    public DbSet<RegistroEfos> Efos => Set<RegistroEfos>();
    public DbSet<ActualizacionEfos> ActualizacionesEfos => Set<ActualizacionEfos>();
    public DbSet<ConstanciaFiscal> ConstanciasFiscales => Set<ConstanciaFiscal>();
    public DbSet<IntentoPortalSat> IntentosPortalSat => Set<IntentoPortalSat>();
    public DbSet<PrimeraDescargaPortal> PrimerasDescargasPortal => Set<PrimeraDescargaPortal>();
    public DbSet<OpinionCumplimiento> OpinionesCumplimiento => Set<OpinionCumplimiento>();
    public DbSet<DeclaracionSat> DeclaracionesSat => Set<DeclaracionSat>();
    public DbSet<DocumentoDeclaracion> DocumentosDeclaracion => Set<DocumentoDeclaracion>();
    public DbSet<IngresoDeclaracion> IngresosDeclaracion => Set<IngresoDeclaracion>();
    public DbSet<EnvioContabilidad> EnviosContabilidad => Set<EnvioContabilidad>();
    public DbSet<AcuseContabilidad> AcusesContabilidad => Set<AcuseContabilidad>();
    public DbSet<VisorFactura> VisorFacturas => Set<VisorFactura>();
    public DbSet<VisorNominaMes> VisorNominaMeses => Set<VisorNominaMes>();
    public DbSet<AvisoInfonavit> AvisosInfonavit => Set<AvisoInfonavit>();
    public DbSet<ValorInfonavit> ValoresInfonavit => Set<ValorInfonavit>();
    /// <summary>
    /// The property has the same name as its entity type. C# still resolves the type argument
    /// inside Set&lt;&gt; to the type rather than to this property, so the declaration compiles as
    /// written.
    /// </summary>
    public DbSet<VisorNominaAnual> VisorNominaAnual => Set<VisorNominaAnual>();
    public DbSet<NotificacionBuzon> NotificacionesBuzon => Set<NotificacionBuzon>();
    public DbSet<NotificacionPorAbrirBuzon> NotificacionesPorAbrirBuzon => Set<NotificacionPorAbrirBuzon>();
    public DbSet<SolicitudCancelacionBuzon> SolicitudesCancelacionBuzon => Set<SolicitudCancelacionBuzon>();
    public DbSet<ComunicadoBuzon> ComunicadosBuzon => Set<ComunicadoBuzon>();
    public DbSet<ObligacionFiscal> ObligacionesFiscales => Set<ObligacionFiscal>();
    public DbSet<RevisionValidacion> RevisionesValidacion => Set<RevisionValidacion>();
    public DbSet<ValidacionDesactivada> ValidacionesDesactivadas => Set<ValidacionDesactivada>();
    public DbSet<RegimenConstancia> RegimenesConstancia => Set<RegimenConstancia>();
    public DbSet<PendienteCliente> Pendientes => Set<PendienteCliente>();
    public DbSet<PendienteInstalacion> PendientesInstalacion => Set<PendienteInstalacion>();
    public DbSet<ActividadPendiente> ActividadesPendiente => Set<ActividadPendiente>();
    public DbSet<EvaluacionPendientes> EvaluacionesPendientes => Set<EvaluacionPendientes>();
    public DbSet<RecurrenteDespacho> RecurrentesDespacho => Set<RecurrenteDespacho>();
    public DbSet<HoraPendiente> HorasPendiente => Set<HoraPendiente>();
    public DbSet<EnvioAviso> EnviosAviso => Set<EnvioAviso>();
    public DbSet<PreferenciaTabla> PreferenciasTabla => Set<PreferenciaTabla>();
    public DbSet<ReglaFacilidad> ReglasFacilidad => Set<ReglaFacilidad>();
    public DbSet<ExclusionObligacion> ExclusionesObligacion => Set<ExclusionObligacion>();
    public DbSet<ConfiguracionIva> ConfiguracionesIva => Set<ConfiguracionIva>();
    public DbSet<DecisionIvaCfdi> DecisionesIvaCfdi => Set<DecisionIvaCfdi>();
    public DbSet<DecisionIvaPago> DecisionesIvaPago => Set<DecisionIvaPago>();
    public DbSet<ConceptoPedimento> ConceptosPedimento => Set<ConceptoPedimento>();
    public DbSet<CfdiConcepto> CfdiConceptos => Set<CfdiConcepto>();
    public DbSet<CfdiConceptoImpuesto> CfdiConceptoImpuestos => Set<CfdiConceptoImpuesto>();
    public DbSet<DecisionIvaPedimento> DecisionesIvaPedimento => Set<DecisionIvaPedimento>();
    public DbSet<ProveedorImportacionDiot> ProveedoresImportacionDiot => Set<ProveedorImportacionDiot>();
    public DbSet<RepartoImportacionDiot> RepartosImportacionDiot => Set<RepartoImportacionDiot>();
    public DbSet<DeterminacionIva> DeterminacionesIva => Set<DeterminacionIva>();
    public DbSet<TerceroDiot> TercerosDiot => Set<TerceroDiot>();
    public DbSet<OperacionTerceroDiot> OperacionesTerceroDiot => Set<OperacionTerceroDiot>();
    public DbSet<DevolucionIva> DevolucionesIva => Set<DevolucionIva>();
    public DbSet<LicenciaInstalacion> LicenciasInstalacion => Set<LicenciaInstalacion>();
    /// <summary>
    /// This entity type is reached through a namespace qualifier relative to the enclosing
    /// namespaces instead of through a using directive. Moving this class to another namespace
    /// could change how that qualifier resolves.
    /// </summary>
    public DbSet<Actualizaciones.SolicitudActualizacion> SolicitudesActualizacion => Set<Actualizaciones.SolicitudActualizacion>();
    public DbSet<LoteRetenciones> LotesRetenciones => Set<LoteRetenciones>();
    public DbSet<RetencionDescargada> Retenciones => Set<RetencionDescargada>();
    public DbSet<ArchivoAlmacen> ArchivosAlmacen => Set<ArchivoAlmacen>();
    public DbSet<FaltanteAlmacenEmpresa> FaltantesAlmacenEmpresa => Set<FaltanteAlmacenEmpresa>();
    public DbSet<FallaMigracionAlmacen> FallasMigracionAlmacen => Set<FallaMigracionAlmacen>();
    public DbSet<EstadoMigracionAlmacen> EstadosMigracionAlmacen => Set<EstadoMigracionAlmacen>();
    public DbSet<FallaVaciadoAlmacen> FallasVaciadoAlmacen => Set<FallaVaciadoAlmacen>();
    public DbSet<RespaldoManual> RespaldosManuales => Set<RespaldoManual>();
    public DbSet<EmpresaBaseContable> EmpresasBasesContables => Set<EmpresaBaseContable>();
    public DbSet<RevalidacionContable> RevalidacionesContables => Set<RevalidacionContable>();
    public DbSet<SolicitudEliminacionEmpresa> SolicitudesEliminacionEmpresa => Set<SolicitudEliminacionEmpresa>();
    public DbSet<EliminacionEmpresa> EliminacionesEmpresa => Set<EliminacionEmpresa>();
    public DbSet<ConfiguracionHttps> ConfiguracionesHttps => Set<ConfiguracionHttps>();
    public DbSet<SolicitudCertificado> SolicitudesCertificado => Set<SolicitudCertificado>();
    public DbSet<ConfiguracionMcp> ConfiguracionesMcp => Set<ConfiguracionMcp>();
    public DbSet<TokenPersonalMcp> TokensPersonalesMcp => Set<TokenPersonalMcp>();
    public DbSet<RegistroBitacoraMcp> BitacoraMcp => Set<RegistroBitacoraMcp>();
    public DbSet<AvisoPlataformaMcp> AvisosPlataformaMcp => Set<AvisoPlataformaMcp>();
    public DbSet<GeneracionPoliza> GeneracionesPolizas => Set<GeneracionPoliza>();
    public DbSet<GeneracionPolizaCfdi> GeneracionesPolizasCfdi => Set<GeneracionPolizaCfdi>();
    public DbSet<GeneracionAltas> GeneracionesAltas => Set<GeneracionAltas>();
    public DbSet<GeneracionAltasCodigo> GeneracionesAltasCodigos => Set<GeneracionAltasCodigo>();
    public DbSet<ConciliacionBancaria> ConciliacionesBancarias => Set<ConciliacionBancaria>();
    public DbSet<MovimientoConciliacion> MovimientosConciliacion => Set<MovimientoConciliacion>();
    /// <summary>
    /// A new entity follows the same pattern: a get-only Set&lt;T&gt;() property here is enough for
    /// convention discovery. Its key and relationships must still either match EF Core conventions
    /// or be configured on the model.
    /// </summary>
    public DbSet<EmpresaFirma> EmpresaFirmas => Set<EmpresaFirma>();
    public DbSet<ReporteFinalizado> ReportesFinalizados => Set<ReporteFinalizado>();
    /// <summary>
    /// IDataProtectionKeyContext requires this set. When Data Protection is set to persist keys to
    /// this context, its key ring is stored in this table. Dropping or emptying the table makes
    /// anything protected earlier, such as authentication cookies, impossible to unprotect.
    /// </summary>
    public DbSet<DataProtectionKey> DataProtectionKeys => Set<DataProtectionKey>();
}
