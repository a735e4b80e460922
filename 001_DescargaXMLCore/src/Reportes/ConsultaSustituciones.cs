using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Las relaciones de sustitución de las que un CFDI forma parte: filas de
/// <c>CfdiRelacion</c> con <c>TipoRelacion = "04"</c>. <b>Decisión humana, no SAT</b>: el SAT
/// cancela por separado y la sustitución es de facto — de ahí la etiqueta «deducido» que usa la
/// capa de reportes en cuanto hay un sustituto.
/// </summary>
public sealed record InfoSustitucion(
    IReadOnlyList<CfdiSustituto> SustituidoPor,
    IReadOnlyList<UuidSustituido> SustituyeA)
{
    /// <summary>Una sola instancia vacía: el caso normal es no tener ninguna.</summary>
    public static readonly InfoSustitucion Vacia = new([], []);
}

/// <summary>
/// Consulta en lote de las relaciones de sustitución (<c>TipoRelacion = "04"</c>) que rodean a
/// unos CFDIs.
///
/// <para><b>Motivo del lote.</b> Si estas consultas fueran perezosas por CFDI, exportar miles de
/// filas de golpe abriría miles de idas y venidas a la base. Los identificadores viajan en
/// trozos de 500 y se comparan por igualdad, <b>nunca</b> con un LIKE por GUID. Cada renglón trae
/// su empresa para que la clave sea el par (empresa, UUID): nunca fusiona dos RFC.</para>
/// </summary>
public sealed class ConsultaSustituciones(AppDbContext db)
{
    /// <summary>El único tipo de relación que sirve como indicio de sustitución.</summary>
    public const string TipoSustitucion = "04";
    private const int TamanoLote = 500;

    public async Task<IReadOnlyDictionary<int, InfoSustitucion>> DeAsync(
        IReadOnlyCollection<CfdiDescargado> cfdis, CancellationToken ct)
    {
        // Materialized because both queries send it to SQL as a list. It holds every company in
        // the report, so the filters below can pair one company with another company's UUID; the
        // (company, UUID) keys later discard those pairings.
        var empresas = cfdis.Select(c => c.EmpresaId).Distinct().ToList();
        // Upper-cased so that the keys built from these CFDIs and from the relation rows use the
        // same casing.
        var uuids = cfdis.Select(c => c.Uuid.ToUpperInvariant()).Distinct();

        // SustituidoPor: relaciones cuyo RELACIONADO es uno de los nuestros — el CFDI que lo
        // sustituyó es el origen de la relación.
        var sustituciones = new List<(int empresaId, string uuid, CfdiSustituto sustituto)>();
        // At most 500 UUIDs per round trip keeps each IN list bounded. With no CFDIs the loop
        // never runs.
        foreach (var lote in uuids.Chunk(TamanoLote))
        {
            var filas = await db.Set<CfdiRelacion>()
                .Where(f => f.TipoRelacion == TipoSustitucion
                            && empresas.Contains(f.Cfdi.EmpresaId)
                            && lote.Contains(f.UuidRelacionado))
                .Select(f => new
                {
                    f.Cfdi.EmpresaId,
                    f.UuidRelacionado,
                    f.Cfdi.Id,
                    f.Cfdi.Uuid,
                    f.Cfdi.Fecha
                })
                .ToListAsync(ct);
            // Upper-cased to match the key built from each CFDI below.
            sustituciones.AddRange(filas.Select(f => (f.EmpresaId, f.UuidRelacionado.ToUpperInvariant(),
                new CfdiSustituto(f.Id, f.Uuid, f.Fecha))));
        }

        // A lookup yields an empty sequence for a missing key, so CFDIs with no substitute need no
        // special case.
        var porCfdi = sustituciones.ToLookup(t => (t.empresaId, t.uuid), t => t.sustituto);

        // SustituyeA: relaciones cuyo ORIGEN es uno de los nuestros — el UUID al que cada uno
        // remplazó.
        var sustituidos = new List<(int cfdiDescargadoId, string uuid)>();
        // Matched by Id because the relation row belongs to the CFDI itself, so no company filter
        // is needed here.
        foreach (var lote in cfdis.Select(c => c.Id).Chunk(TamanoLote))
        {
            var filas = await db.Set<CfdiRelacion>()
                .Where(f => f.TipoRelacion == TipoSustitucion && lote.Contains(f.CfdiDescargadoId))
                .Select(f => new { f.CfdiDescargadoId, f.UuidRelacionado })
                .ToListAsync(ct);
            sustituidos.AddRange(filas.Select(f => (f.CfdiDescargadoId, f.UuidRelacionado.ToUpperInvariant())));
        }

        var remplazados = sustituidos.ToLookup(p => p.cfdiDescargadoId, p => p.uuid);

        // Buscador UUID → CfdiDescargado.Id acotado a las empresas del reporte: permite resolver
        // SustituyeA hasta donde la Bóveda tiene el XML.
        var existentes = new Dictionary<(int empresaId, string uuid), int>();
        // Only UUIDs that some CFDI replaced are queried. If there are none, no query runs.
        foreach (var lote in sustituidos.Select(p => p.uuid).Distinct().Chunk(TamanoLote))
        {
            var filas = await db.Set<CfdiDescargado>()
                .Where(c => empresas.Contains(c.EmpresaId) && lote.Contains(c.Uuid))
                .Select(c => new { c.EmpresaId, c.Id, c.Uuid })
                .ToListAsync(ct);
            // The indexer is used rather than Add, so a repeated (company, UUID) keeps the last
            // row read instead of throwing.
            foreach (var f in filas)
                existentes[(f.EmpresaId, f.Uuid.ToUpperInvariant())] = f.Id;
        }

        // Un CFDI nunca cuenta como su propio sustituto.
        var resultado = new Dictionary<int, InfoSustitucion>();
        foreach (var c in cfdis)
        {
            // One CFDI may list the same UUID more than once, hence DistinctBy. Results are newest
            // first, with ties broken by Id so the order is stable.
            var sustituidoPor = porCfdi[(c.EmpresaId, c.Uuid.ToUpperInvariant())]
                .Where(s => s.Id != c.Id)
                .DistinctBy(s => s.Id)
                .OrderByDescending(s => s.Fecha).ThenBy(s => s.Id)
                .ToList();
            // The Id stays null when the replaced UUID has no downloaded CFDI in the same company.
            var sustituyeA = remplazados[c.Id].Distinct().OrderBy(u => u)
                .Select(u => new UuidSustituido(u,
                    existentes.TryGetValue((c.EmpresaId, u), out var id) ? id : null))
                .ToList();
            // Every input CFDI gets an entry, even when both lists are empty. A repeated Id
            // overwrites the earlier entry.
            resultado[c.Id] = new InfoSustitucion(sustituidoPor, sustituyeA);
        }
        return resultado;
    }
}
