using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Clasifica cada entidad del modelo respecto del borrado de una empresa:
/// datos de la empresa que se eliminan, datos que se desvinculan (se
/// conserva la fila sin la referencia a la empresa) o datos que se
/// conservan completos.
/// </summary>
public static class ClasificacionDatosEmpresa
{
    /// <summary>
    /// Records typeof(T) as the step's entity, which is what De compares against, so the generic
    /// argument must be the entity the query deletes. ExecuteDeleteAsync issues one DELETE in SQL
    /// Server for the whole query, bypassing the change tracker. Entities already loaded in the
    /// context are not marked deleted, and no cascade configured in the EF model is applied. The
    /// query is rebuilt on each run with the given empresaId, and the resulting row count is 0 when
    /// nothing matches.
    /// </summary>
    private static PasoBorrado Paso<T>(Func<AppDbContext, int, IQueryable<T>> consulta) where T : class
        => new(typeof(T), (db, empresaId, ct) => consulta(db, empresaId).ExecuteDeleteAsync(ct));

    /// <summary>Ids de los CFDIs de la empresa, el ámbito de sus filas hijas.</summary>
    private static IQueryable<int> IdsCfdi(AppDbContext db, int e)
        => db.Cfdis.Where(c => c.EmpresaId == e).Select(c => c.Id);

    /// <summary>
    /// Paso de borrado de cada entidad, en el orden en que se ejecuta: hijos
    /// antes que padres (las restricciones FK de SQL Server rechazan borrar un
    /// padre con hijos, sin cascada).
    /// </summary>
    public static IReadOnlyList<PasoBorrado> Borrado { get; } = new PasoBorrado[]
    {
        Paso<DescargaXML.Core.Dominio.ActividadPendiente>((db, e) => db.ActividadesPendiente
            .Where(a => db.Pendientes.Where(p => p.EmpresaId == e)
                .Select(p => p.Id).Contains(a.PendienteClienteId))),
        Paso<DescargaXML.Core.Dominio.HoraPendiente>((db, e) => db.HorasPendiente
            .Where(h => db.Pendientes.Where(p => p.EmpresaId == e)
                .Select(p => p.Id).Contains(h.PendienteClienteId))),
        Paso<PendienteCliente>((db, e) => db.Pendientes.Where(p => p.EmpresaId == e)),
        Paso<RecurrenteDespacho>((db, e) => db.RecurrentesDespacho.Where(r => r.EmpresaId == e)),

        Paso<EvaluacionPendientes>((db, e) => db.EvaluacionesPendientes.Where(x => x.EmpresaId == e)),
        // El acuse va antes del envío, que es su padre.
        Paso<AcuseContabilidad>((db, e) => db.AcusesContabilidad
            .Where(a => db.EnviosContabilidad.Where(x => x.EmpresaId == e)
                .Select(x => x.Id).Contains(a.EnvioContabilidadId))),
        Paso<EnvioContabilidad>((db, e) => db.EnviosContabilidad.Where(x => x.EmpresaId == e)),

        // De la cadena de declaraciones, de la hoja hacia afuera: los documentos
        // y los ingresos, y luego la declaración.
        Paso<DocumentoDeclaracion>((db, e) => db.DocumentosDeclaracion
            .Where(d => db.DeclaracionesSat.Where(x => x.EmpresaId == e)
                .Select(x => x.Id).Contains(d.DeclaracionSatId))),
        Paso<IngresoDeclaracion>((db, e) => db.IngresosDeclaracion
            .Where(d => db.DeclaracionesSat.Where(x => x.EmpresaId == e)
                .Select(x => x.Id).Contains(d.DeclaracionSatId))),
        Paso<DeclaracionSat>((db, e) => db.DeclaracionesSat.Where(x => x.EmpresaId == e)),

        Paso<CfdiImpuestoDR>((db, e) => db.CfdiImpuestosDR
            .Where(i => db.CfdiRelaciones.Where(r => IdsCfdi(db, e).Contains(r.CfdiDescargadoId))
                .Select(r => r.Id).Contains(i.CfdiRelacionId))),
        Paso<CfdiRelacion>((db, e) => db.CfdiRelaciones
            .Where(r => IdsCfdi(db, e).Contains(r.CfdiDescargadoId))),
        Paso<CfdiImpuesto>((db, e) => db.CfdiImpuestos
            .Where(i => IdsCfdi(db, e).Contains(i.CfdiDescargadoId))),
        // Los impuestos por concepto van antes que sus conceptos.
        Paso<CfdiConceptoImpuesto>((db, e) => db.CfdiConceptoImpuestos
            .Where(i => db.CfdiConceptos.Where(c => IdsCfdi(db, e).Contains(c.CfdiDescargadoId))
                .Select(c => c.Id).Contains(i.CfdiConceptoId))),
        Paso<CfdiConcepto>((db, e) => db.CfdiConceptos
            .Where(c => IdsCfdi(db, e).Contains(c.CfdiDescargadoId))),
        Paso<ConceptoPedimento>((db, e) => db.ConceptosPedimento
            .Where(c => IdsCfdi(db, e).Contains(c.CfdiDescargadoId))),
        Paso<DecisionIvaCfdi>((db, e) => db.DecisionesIvaCfdi
            .Where(d => IdsCfdi(db, e).Contains(d.CfdiId))),
        Paso<DecisionIvaPago>((db, e) => db.DecisionesIvaPago
            .Where(d => IdsCfdi(db, e).Contains(d.CfdiId))),
        Paso<DecisionIvaPedimento>((db, e) => db.DecisionesIvaPedimento
            .Where(d => IdsCfdi(db, e).Contains(d.CfdiId))),
        Paso<RevisionValidacion>((db, e) => db.RevisionesValidacion.Where(x => x.EmpresaId == e)),
        Paso<ValidacionDesactivada>((db, e) => db.ValidacionesDesactivadas.Where(x => x.EmpresaId == e)),
        Paso<CfdiDescargado>((db, e) => db.Cfdis.Where(c => c.EmpresaId == e)),
        Paso<LoteDescarga>((db, e) => db.Lotes.Where(x => x.EmpresaId == e)),
        Paso<RetencionDescargada>((db, e) => db.Retenciones.Where(x => x.EmpresaId == e)),
        Paso<LoteRetenciones>((db, e) => db.LotesRetenciones.Where(x => x.EmpresaId == e)),

        // Las operaciones van antes que su tercero y los proveedores antes que su reparto.
        Paso<DescargaXML.Core.Dominio.OperacionTerceroDiot>((db, e) => db.OperacionesTerceroDiot
            .Where(o => db.TercerosDiot.Where(t => t.EmpresaId == e).Select(t => t.Id).Contains(o.TerceroDiotId))),
        Paso<DescargaXML.Core.Dominio.TerceroDiot>((db, e) => db.TercerosDiot.Where(t => t.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.ProveedorImportacionDiot>((db, e) => db.ProveedoresImportacionDiot.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.RepartoImportacionDiot>((db, e) => db.RepartosImportacionDiot.Where(r => r.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.DevolucionIva>((db, e) => db.DevolucionesIva.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.DeterminacionIva>((db, e) => db.DeterminacionesIva.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.ConfiguracionIva>((db, e) => db.ConfiguracionesIva.Where(x => x.EmpresaId == e)),
        Paso<PrimeraDescargaPortal>((db, e) => db.PrimerasDescargasPortal.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.IntentoPortalSat>((db, e) => db.IntentosPortalSat.Where(x => x.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.RegimenConstancia>((db, e) => db.RegimenesConstancia
            .Where(r => db.ConstanciasFiscales.Where(c => c.EmpresaId == e).Select(c => c.Id).Contains(r.ConstanciaFiscalId))),
        Paso<DescargaXML.Core.Dominio.ObligacionFiscal>((db, e) => db.ObligacionesFiscales.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.ConstanciaFiscal>((db, e) => db.ConstanciasFiscales.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.OpinionCumplimiento>((db, e) => db.OpinionesCumplimiento.Where(x => x.EmpresaId == e)),
        Paso<ExclusionObligacion>((db, e) => db.ExclusionesObligacion.Where(x => x.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.VisorFactura>((db, e) => db.VisorFacturas.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.VisorNominaMes>((db, e) => db.VisorNominaMeses.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.VisorNominaAnual>((db, e) => db.VisorNominaAnual.Where(x => x.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.AvisoInfonavit>((db, e) => db.AvisosInfonavit.Where(x => x.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.NotificacionBuzon>((db, e) => db.NotificacionesBuzon.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.NotificacionPorAbrirBuzon>((db, e) => db.NotificacionesPorAbrirBuzon.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.SolicitudCancelacionBuzon>((db, e) => db.SolicitudesCancelacionBuzon.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.ComunicadoBuzon>((db, e) => db.ComunicadosBuzon.Where(x => x.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.GeneracionPolizaCfdi>((db, e) => db.GeneracionesPolizasCfdi
            .Where(c => db.GeneracionesPolizas.Where(g => g.EmpresaId == e).Select(g => g.Id).Contains(c.GeneracionId))),
        Paso<DescargaXML.Core.Dominio.GeneracionPoliza>((db, e) => db.GeneracionesPolizas.Where(g => g.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.GeneracionAltasCodigo>((db, e) => db.GeneracionesAltasCodigos
            .Where(c => db.GeneracionesAltas.Where(g => g.EmpresaId == e).Select(g => g.Id).Contains(c.GeneracionAltasId))),
        Paso<DescargaXML.Core.Dominio.GeneracionAltas>((db, e) => db.GeneracionesAltas.Where(g => g.EmpresaId == e)),

        // Los movimientos van antes que su conciliación.
        Paso<DescargaXML.Core.Dominio.MovimientoConciliacion>((db, e) => db.MovimientosConciliacion
            .Where(m => db.ConciliacionesBancarias.Where(c => c.EmpresaId == e).Select(c => c.Id).Contains(m.ConciliacionId))),
        Paso<DescargaXML.Core.Dominio.ConciliacionBancaria>((db, e) => db.ConciliacionesBancarias.Where(c => c.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.PerfilFiscalEmpresa>((db, e) => db.PerfilesFiscalesEmpresa.Where(x => x.EmpresaId == e)),
        // Va antes de Empresa, que es su padre.
        Paso<DescargaXML.Core.Dominio.EmpresaApoyo>((db, e) => db.EmpresasApoyo.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.EmpresaBaseContable>((db, e) => db.EmpresasBasesContables.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.RevalidacionContable>((db, e) => db.RevalidacionesContables.Where(x => x.EmpresaId == e)),

        Paso<DescargaXML.Core.Dominio.FaltanteAlmacenEmpresa>((db, e) => db.FaltantesAlmacenEmpresa.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.FallaVaciadoAlmacen>((db, e) => db.FallasVaciadoAlmacen.Where(x => x.EmpresaId == e)),
        Paso<DescargaXML.Core.Dominio.ArchivoAlmacen>((db, e) => db.ArchivosAlmacen.Where(x => x.EmpresaId == e)),

        // Va al final: es el padre y los pasos hijos ya borraron lo suyo.
        Paso<Empresa>((db, e) => db.Empresas.Where(x => x.Id == e)),
    };

    /// <summary>
    /// Entidades de empresa que se DESVINCULAN antes del borrado: sus filas se
    /// conservan y pierden la referencia a la empresa por un UPDATE masivo.
    /// </summary>
    public static IReadOnlyList<System.Type> Desvinculan { get; } = new[]
    {
        typeof(LogEvento),
        typeof(RegistroBitacoraMcp),
        typeof(Usuario),
    };

    /// <summary>
    /// Entidades CONSERVADAS COMPLETAS al borrar la empresa.
    /// </summary>
    public static IReadOnlyList<System.Type> Conservan { get; } = new[]
    {
        typeof(SolicitudEliminacionEmpresa),
    };

    /// <summary>
    /// Clasificación declarada de una entidad, o null si nada la nombra.
    /// </summary>
    public static AccionEliminacion? De(System.Type entidad)
    {
        // Checks go in this order, so a type listed in more than one list is reported as Borra
        // first, then Desvincula, then Conserva. Matching is by exact Type equality. A base or
        // derived class of a listed entity does not match.
        if (Borrado.Any(p => p.Entidad == entidad)) return AccionEliminacion.Borra;
        if (Desvinculan.Contains(entidad)) return AccionEliminacion.Desvincula;
        if (Conservan.Contains(entidad)) return AccionEliminacion.Conserva;
        // Null means no list names the entity. Callers can use this to spot entities whose fate on
        // deletion has not been decided.
        return null;
    }

    /// <summary>
    /// Desvincula las entidades de <see cref="Desvinculan"/> masivamente en
    /// BD, con un UPDATE por tipo que quita la referencia a la empresa sin
    /// borrar la fila. Devuelve las filas afectadas por tipo.
    /// </summary>
    public static async Task<Dictionary<string, int>> DesvincularAsync(
        AppDbContext db, int empresaId, CancellationToken ct)
    {
        // The three updates are awaited one after another because a DbContext does not allow
        // concurrent operations. Each is a separate UPDATE statement, so if a later one fails or
        // is cancelled, the earlier ones stay applied unless the caller opened a transaction. The
        // keys are fixed strings, and nothing ties them to Desvinculan, so adding a type there
        // needs its own update here. The (int?)null cast gives SetProperty a nullable value that
        // matches the property type. Like the deletes, these updates skip the change tracker, so
        // already-loaded Usuario or log entities keep the old id in memory.
        var resumen = new Dictionary<string, int>
        {
            ["LogEvento"] = await db.Logs.Where(l => l.EmpresaId == empresaId)
                .ExecuteUpdateAsync(s => s.SetProperty(l => l.EmpresaId, (int?)null), ct),
            ["RegistroBitacoraMcp"] = await db.BitacoraMcp.Where(l => l.EmpresaId == empresaId)
                .ExecuteUpdateAsync(s => s.SetProperty(l => l.EmpresaId, (int?)null), ct),
            // La empresa predeterminada del usuario es una preferencia opcional:
            // se desvincula para que la FK no impida el borrado.
            ["Usuario"] = await db.Usuarios.Where(u => u.EmpresaPredeterminadaId == empresaId)
                .ExecuteUpdateAsync(s => s.SetProperty(u => u.EmpresaPredeterminadaId, (int?)null), ct),
        };
        // Every key is always present, with 0 when no row referenced the empresa. This must run
        // before the Empresa step in Borrado, or the Usuario FK rejects that delete.
        return resumen;
    }
}
