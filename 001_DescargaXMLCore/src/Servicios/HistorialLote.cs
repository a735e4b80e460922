using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>Consulta el historial de un lote individual: sus eventos a nivel lote, el
/// resumen por tipo de los eventos por CFDI y los primeros CFDI que fallaron.</summary>
public sealed class HistorialLote
{
    public const int TopeFallidos = 100;
    public const string AvisoDepurado = "Los eventos de esta solicitud ya se depuraron (se conservan 12 meses).";
    public const string AvisoSinEventos = "Sin eventos registrados.";

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public HistorialLote(AppDbContext db, TimeProvider? reloj = null)
    {
        _db = db;
        // Defaults to the system clock, which only affects the purge cutoff.
        _reloj = reloj ?? TimeProvider.System;
    }

    /// <remarks>
    /// Exactamente uno de los dos lotes debe venir: el resultado de descarga
    /// (<paramref name="loteDescargaId"/>) o el de retenciones
    /// (<paramref name="loteRetencionesId"/>).
    /// </remarks>
    public async Task<ResultadoHistorial> ObtenerAsync(
        int empresaId, int? loteDescargaId, int? loteRetencionesId, DateTime creadoUtc,
        CancellationToken ct = default)
    {
        ExigirUnSoloLote(loteDescargaId, loteRetencionesId);

        var retenciones = loteRetencionesId.HasValue;

        // Eventos a nivel lote en orden cronológico, con Id como desempate: dentro de un
        // mismo instante el orden de inserción sigue siendo el real, y consecutivos con
        // el mismo resultado se agrupan abajo para no llenar la pantalla de renglones
        // idénticos. Se toman tanto los de la empresa como los globales (sin empresa).
        var eventos = await Rama(empresaId, loteDescargaId, loteRetencionesId)
            .Concat(Rama(null, loteDescargaId, loteRetencionesId))
            .Where(NivelLote(retenciones))
            .OrderBy(l => l.TimestampUtc)
            .ThenBy(l => l.Id)
            .Select(l => new FilaEvento(l.TimestampUtc, l.Exito, l.Mensaje))
            .ToListAsync(ct);

        // El resumen por CFDI suma los eventos de la empresa y los globales del mismo lote.
        var resumen = await ConsultaResumenCfdi(empresaId, loteDescargaId, loteRetencionesId).ToListAsync(ct);
        var totales = await ConsultaResumenCfdi(null, loteDescargaId, loteRetencionesId).ToListAsync(ct);

        // The same type and result can come from both branches, and their counts are added into
        // one row.
        var porTipo = resumen
            .Concat(totales)
            .GroupBy(p => (p.Tipo, p.Exito))
            .Select(g => new FilaResumen(g.Key.Tipo, g.Key.Exito, g.Sum(p => p.Conteo)))
            .ToList();

        var cfdisFallidos = new List<CfdiFallido>();
        // Counts every failed per-document event, not only the ones that get listed.
        var totalFallidos = porTipo.Where(p => !p.Exito).Sum(p => p.Conteo);
        // With no per-document events there can be no failures, so both failure queries are
        // skipped.
        if (porTipo.Count > 0)
        {
            // Cada rama trae a lo más el tope; al juntarlas se vuelve a ordenar y recortar.
            var fallidosEmpresa = await ConsultaFallidos(empresaId, loteDescargaId, loteRetencionesId, retenciones).ToListAsync(ct);
            var fallidosGlobales = await ConsultaFallidos(null, loteDescargaId, loteRetencionesId, retenciones).ToListAsync(ct);
            // Each branch brings up to 100 rows, so at most 200 are merged. They are re-sorted by
            // time and Id and cut back to 100.
            cfdisFallidos = fallidosEmpresa
                .Concat(fallidosGlobales)
                .OrderBy(f => f.TimestampUtc)
                .ThenBy(f => f.Id)
                .Take(TopeFallidos)
                .Select(f => new CfdiFallido(
                    f.Uuid, f.Tipo, NombreTipo(f.Tipo), f.TimestampUtc, f.Mensaje)).ToList();
        }

        IReadOnlyList<ResumenTipoCfdi> cfdisPorTipo = porTipo
            .GroupBy(p => p.Tipo)
            .OrderBy(g => g.Key)
            .Select(g => new ResumenTipoCfdi(g.Key, NombreTipo(g.Key),
                g.Where(p => p.Exito).Sum(p => p.Conteo),
                g.Where(p => !p.Exito).Sum(p => p.Conteo)))
            .ToList();

        string? aviso = null;
        // A note appears only when there are neither batch-level nor per-document events.
        if (eventos.Count == 0 && porTipo.Count == 0)
        {
            var corte = _reloj.GetUtcNow().UtcDateTime.AddMonths(-12);
            // Batches created before the twelve-month cutoff are taken as purged. A batch created
            // exactly at the cutoff gets the plain no-events note.
            aviso = creadoUtc < corte ? AvisoDepurado : AvisoSinEventos;
        }

        return new ResultadoHistorial(
            AgruparLote(eventos),
            cfdisPorTipo,
            cfdisFallidos,
            Math.Max(0, totalFallidos - cfdisFallidos.Count),
            aviso);
    }

    /// <summary>Resumen por tipo y resultado de los eventos por CFDI de una rama, agrupado
    /// en servidor.</summary>
    internal IQueryable<FilaResumen> ConsultaResumenCfdi(
        int? empresaId, int? loteDescargaId, int? loteRetencionesId) =>
        Rama(empresaId, loteDescargaId, loteRetencionesId)
            .Where(Documento(loteRetencionesId.HasValue))
            .GroupBy(l => new { l.Tipo, l.Exito })
            .Select(g => new FilaResumen(g.Key.Tipo, g.Key.Exito, g.Count()));

    /// <summary>Los primeros eventos fallidos por CFDI de una rama, con el UUID del CFDI
    /// cuando todavía existe.</summary>
    private IQueryable<FilaFallido> ConsultaFallidos(
        int? empresaId, int? loteDescargaId, int? loteRetencionesId, bool retenciones) =>
        Rama(empresaId, loteDescargaId, loteRetencionesId)
            .Where(Documento(retenciones))
            .Where(l => !l.Exito)
            .OrderBy(l => l.TimestampUtc)
            .ThenBy(l => l.Id)
            .Take(TopeFallidos)
            .GroupJoin(
                _db.Cfdis.AsNoTracking(),
                l => l.CfdiDescargadoId,
                c => (int?)c.Id,
                (l, cs) => new { l, cs })
            .SelectMany(
                x => x.cs.DefaultIfEmpty(),
                (x, c) => new FilaFallido(x.l.Id, c == null ? null : c.Uuid,
                    x.l.Tipo, x.l.TimestampUtc, x.l.Mensaje!));

    /// <summary>Eventos de un lote, de la empresa indicada o, sin ella, los globales.</summary>
    private IQueryable<LogEvento> Rama(int? empresaId, int? loteDescargaId,
        int? loteRetencionesId)
    {
        var consulta = _db.Logs.AsNoTracking();
        // A null company selects only the global events, never every company's. Callers query each
        // branch separately and merge the results.
        consulta = empresaId is int e
            ? consulta.Where(l => l.EmpresaId == e)
            : consulta.Where(l => l.EmpresaId == null);
        // Without a download batch this filters on the withholding batch id. ObtenerAsync checks
        // first that exactly one id is set, so on that path the comparison never runs against
        // null.
        return loteDescargaId is int ld
            ? consulta.Where(l => l.LoteDescargaId == ld)
            : consulta.Where(l => l.LoteRetencionesId == loteRetencionesId);
    }

    /// <summary>
    /// For withholding batches a CargaDalriren event counts as per-document even without a CFDI id.
    /// NivelLote must stay the exact complement of this, or an event would land in both lists or in
    /// neither.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<LogEvento, bool>> Documento(bool retenciones) =>
        retenciones
            ? l => l.CfdiDescargadoId != null || l.Tipo == TipoEvento.CargaDalriren
            : l => l.CfdiDescargadoId != null;

    private static System.Linq.Expressions.Expression<Func<LogEvento, bool>> NivelLote(bool retenciones) =>
        retenciones
            ? l => l.CfdiDescargadoId == null && l.Tipo != TipoEvento.CargaDalriren
            : l => l.CfdiDescargadoId == null;

    private static void ExigirUnSoloLote(int? loteDescargaId, int? loteRetencionesId)
    {
        // True when both ids are set or both are null.
        if ((loteDescargaId != null) == (loteRetencionesId != null))
        {
            throw new ArgumentException(
                "Indica un lote de CFDI o uno de retenciones, no ambos ni ninguno.");
        }
    }

    private static IReadOnlyList<RenglonHistorial> AgruparLote(IReadOnlyList<FilaEvento> eventos)
    {
        var renglones = new List<RenglonHistorial>();
        foreach (var e in eventos)
        {
            // Only adjacent rows fold together, so a repeated message that follows a different one
            // starts a new row. Two null messages compare equal.
            var ultimo = renglones.Count > 0 ? renglones[^1] : null;
            if (ultimo is not null && ultimo.Exito == e.Exito && ultimo.Mensaje == e.Mensaje)
            {
                // The row keeps its first timestamp, and only the count and the last timestamp
                // advance.
                renglones[^1] = ultimo with
                {
                    Conteo = ultimo.Conteo + 1,
                    UltimoUtc = e.TimestampUtc,
                };
            }
            else
            {
                renglones.Add(new RenglonHistorial(e.Exito, e.Mensaje, 1, e.TimestampUtc, e.TimestampUtc));
            }
        }
        return renglones;
    }

    /// <summary>
    /// Types without a label show their enum name.
    /// </summary>
    public static string NombreTipo(TipoEvento tipo) => tipo switch
    {
        TipoEvento.CargaDalriren => "Carga al ADD",
        TipoEvento.EstatusAdd => "Estatus en el ADD",
        TipoEvento.EstatusSat => "Estatus en el SAT",
        TipoEvento.DescargaSat => "Descarga del SAT",
        _ => tipo.ToString(),
    };

    private sealed record FilaEvento(DateTime TimestampUtc, bool Exito, string? Mensaje);
    internal sealed record FilaResumen(TipoEvento Tipo, bool Exito, int Conteo);
    private sealed record FilaFallido(long Id, string? Uuid, TipoEvento Tipo, DateTime TimestampUtc, string Mensaje);
}
