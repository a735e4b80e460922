using System.Linq.Expressions;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>
/// Estado de los envíos de contabilidad electrónica: de cada empresa
/// y cada periodo del ejercicio, lo que se ha enviado. Aquí solo se lee.
/// </summary>
public class ServicioContabilidadElectronica(
    AppDbContext db,
    TimeProvider reloj,
    DocumentosAlmacen? documentos = null)
{
    private readonly AppDbContext _db = db;
    private readonly TimeProvider _reloj = reloj;

    // Los archivos de los acuses viven en el almacén de documentos;
    // sin almacén registrado, el que da SinAlmacen.
    private readonly DocumentosAlmacen _documentos =
        documentos ?? DocumentosAlmacen.SinAlmacen(db);

    /// <summary>
    /// El día de hoy en hora del centro de México.
    /// </summary>
    private DateOnly HoyMexico() =>
        DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>
    /// Empresas activas (todas, o las pedidas), una fila cada una con los
    /// trece periodos del ejercicio y el último intento de conexión al
    /// portal del SAT para contabilidad.
    /// </summary>
    public async Task<IReadOnlyList<FilaContabilidadEmpresa>> TablaAsync(
        IReadOnlyList<int> empresaIds, int ejercicio,
        CancellationToken ct)
    {
        // An empty id list means every active company. Requested ids for inactive companies are
        // dropped without notice. Sorting by Id after the name keeps the order stable when names
        // repeat.
        var empresas = await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa)
            .Where(e => empresaIds.Count == 0 || empresaIds.Contains(e.Id))
            .OrderBy(e => e.RazonSocial).ThenBy(e => e.Id)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);
        // Returning early skips the remaining queries when no company matches.
        if (empresas.Count == 0) return [];

        var ids = empresas.Select(e => e.Id).ToList();
        // Todos los envíos de esas empresas en el ejercicio; se reparten
        // por empresa y periodo en memoria.
        var envios = await _db.EnviosContabilidad.AsNoTracking()
            .Where(e => ids.Contains(e.EmpresaId) && e.Ejercicio == ejercicio)
            .Select(e => new
            {
                e.Id, e.EmpresaId, e.Periodo, e.TipoArchivo, e.Estatus,
                e.FechaRecepcion,
            })
            .ToListAsync(ct);

        // Las empresas ya consultadas, que separan el vencido marcado
        // del vencido sin marcar.
        var consultadas = await EmpresasConsultadas.DeAsync(_db, ids, ct);

        // Las exclusiones vigentes del ejercicio.
        var excepciones = await ExclusionesContabilidad.DeAsync(
            _db, ids, ejercicio, ejercicio, ct);

        // La última conexión al portal por empresa, para el encabezado:
        // el intento más reciente de tipo Contabilidad.
        var ultimaConexion = await _db.IntentosPortalSat.AsNoTracking()
            .Where(i => ids.Contains(i.EmpresaId)
                     && i.TipoDocumento == TipoDocumentoPortalSat.ContabilidadElectronica)
            .ToListAsync(ct);
        // Attempts that have not finished sort by CreadoUtc. Ties go to the highest Id, so the
        // choice is stable. Companies with no attempt get no entry.
        var conexionesPorEmpresa = ultimaConexion
            .GroupBy(i => i.EmpresaId)
            .ToDictionary(
                g => g.Key,
                g => g
                    .OrderByDescending(i => i.TerminadoUtc ?? i.CreadoUtc)
                    .ThenByDescending(i => i.Id)
                    .First());

        // El «hoy» de la regla de periodo vencido, en hora del centro.
        var hoy = HoyMexico();

        List<FilaContabilidadEmpresa> filas = [];
        foreach (var e in empresas)
        {
            var propios = envios.Where(x => x.EmpresaId == e.Id).ToList();
            List<CeldaContabilidad> celdas = [];
            // Every company always gets 13 cells, even with no submissions. A period with none has
            // empty labels and can still be overdue.
            for (var p = 1; p <= 13; p++)
            {
                var del = propios.Where(x => x.Periodo == p).ToList();
                // Una etiqueta por tipo de archivo: la del envío más reciente.
                var etiquetas = del
                    .GroupBy(x => x.TipoArchivo)
                    .Select(g => g.OrderByDescending(x => x.FechaRecepcion).ThenByDescending(x => x.Id).First())
                    .OrderBy(x => x.TipoArchivo)
                    .Select(x => new EtiquetaContabilidad(x.TipoArchivo, x.Estatus))
                    .ToList();
                // Con una balanza enviada el periodo no se excluye ni se
                // marca como vencido.
                var soloDespacho =
                    del.Any(x => x.TipoArchivo == TipoArchivoContabilidad.Balanza);
                // When a balanza was sent, the exclusion lookup is skipped entirely.
                var exclusion = soloDespacho
                    ? (ExclusionVigente?)null
                    : ExclusionesContabilidad.Aplicable(excepciones, e.Id, ejercicio, p);
                // The !soloDespacho term is needed: with a balanza the exclusion is null, so
                // without it that period could still count as overdue.
                var vencido = exclusion is null
                    && EvaluadorContabilidadElectronica.PeriodoVencido(ejercicio, p, hoy, e.Rfc)
                    && !soloDespacho;
                var consultada = consultadas.Contains(e.Id);

                // The overdue state splits on whether the company was already consulted. The
                // marked and unmarked flags are never both true, and neither is set when an
                // exclusion applies.
                celdas.Add(new CeldaContabilidad(
                    p, etiquetas,
                    vencido && consultada,
                    $"/ContabilidadElectronica/Detalle"
                        + $"?empresaId={e.Id}&ejercicio={ejercicio}&periodo={p}",
                    vencido && !consultada,
                    exclusion is null ? null : "Excluida · " + exclusion.Etiqueta,
                    exclusion?.Nota));
            }

            // A company with no Contabilidad attempt gets a null connection here, not an error.
            var ult = conexionesPorEmpresa.GetValueOrDefault(e.Id);
            filas.Add(new FilaContabilidadEmpresa(
                e.Id, e.Rfc, e.RazonSocial, celdas, ult));
        }
        return filas;
    }

    /// <summary>El detalle de uno (empresa, ejercicio, periodo): los
    /// envíos, del más reciente al primero, y los acuses de cada uno.</summary>
    public async Task<IReadOnlyList<EnvioDetalleContabilidad>> DetalleAsync(
        int empresaId, int ejercicio, int periodo,
        CancellationToken ct)
    {
        // Newest first, with Id breaking ties on equal reception dates. This matches how the table
        // picks each file type's label.
        var envios = await _db.EnviosContabilidad.AsNoTracking()
            .Where(e => e.EmpresaId == empresaId && e.Ejercicio == ejercicio && e.Periodo == periodo)
            .OrderByDescending(e => e.FechaRecepcion).ThenByDescending(e => e.Id)
            .Select(e => new
            {
                e.Id, e.Folio, e.TipoArchivo, e.TipoEnvio, e.Motivo,
                e.NombreArchivo, e.FechaRecepcion, e.Estatus, e.EstatusTexto, e.Origen,
                Acuses = e.Acuses.Select(a => new { a.Id, a.Tipo }).ToList(),
            })
            .ToListAsync(ct);
        // Each receipt id is null when the submission has no receipt of that type.
        return envios.Select(e => new EnvioDetalleContabilidad(
            e.Id, e.Folio, e.TipoArchivo, e.TipoEnvio, e.Motivo,
            e.NombreArchivo, e.FechaRecepcion, e.Estatus, e.EstatusTexto,
            e.Acuses.Where(a => a.Tipo == TipoAcuseContabilidad.Recepcion)
                .Select(a => (int?)a.Id).FirstOrDefault(),
            e.Acuses.Where(a => a.Tipo == TipoAcuseContabilidad.Procesamiento)
                .Select(a => (int?)a.Id).FirstOrDefault(),
            e.Origen)).ToList();
    }

    /// <summary>La empresa a la que toca un acuse; null si no existe.</summary>
    public Task<int?> EmpresaIdDeAcuseAsync(int acuseId, CancellationToken ct) =>
        _db.AcusesContabilidad.AsNoTracking()
            .Where(x => x.Id == acuseId).Select(x => (int?)x.Envio.EmpresaId).FirstOrDefaultAsync(ct);

    /// <summary>El archivo de un acuse, leído del almacén de documentos.
    /// Null si el acuse no existe.</summary>
    public async Task<DescargaPdf?> ObtenerAcuseAsync(
        int acuseId, CancellationToken ct)
    {
        var acuse = await _db.AcusesContabilidad.AsNoTracking()
            .Where(x => x.Id == acuseId)
            .Select(x => new
            {
                x.ArchivoId, x.Tipo,
                x.Envio.Folio, x.Envio.Ejercicio, x.Envio.Periodo,
                x.Envio.TipoArchivo, Rfc = x.Envio.Empresa.Rfc,
            })
            .FirstOrDefaultAsync(ct);
        // Null only when the receipt row is missing. The name is built before the stored file is
        // read.
        if (acuse is null) return null;
        var nombre = EvaluadorContabilidadElectronica.NombreArchivo(
            acuse.Rfc, acuse.Ejercicio, acuse.Periodo, acuse.TipoArchivo, acuse.Folio, acuse.Tipo);
        var lectura = await _documentos.LeerAsync(acuse.ArchivoId, ct);
        return new DescargaPdf(nombre, lectura);
    }
}
