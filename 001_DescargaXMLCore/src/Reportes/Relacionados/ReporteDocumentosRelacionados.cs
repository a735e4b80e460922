using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Cfdi;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>
/// Documentos relacionados de un comprobante, como cadena.
///
/// A partir de la partida va agregando niveles: los documentos que se ligan a ella directo, luego los
/// que se ligan a ellos.
/// </summary>
public sealed class ReporteDocumentosRelacionados
{
    /// <summary>Tope de coincidencias a devolver. Si hay más, se avisa.</summary>
    public const int MaxCoincidencias = 20;

    private readonly AppDbContext _db;

    public ReporteDocumentosRelacionados(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>Busca por UUID o por serie y folio. Máximo 20; <c>truncada</c> si hubo más.</summary>
    public async Task<BusquedaRelacionados> BuscarAsync(int empresaId, string texto, CancellationToken ct)
    {
        // Null text counts as empty. The text is uppercased so it can be compared with the
        // uppercased serie and folio; the UUID branch compares it directly with the stored value.
        string t = (texto ?? "").Trim().ToUpperInvariant();
        // Blank or whitespace-only input returns the empty result without querying.
        if (t.Length == 0) return BusquedaRelacionados.Vacia;

        // Only documents that declare a link or are pointed to by one are searchable, so an
        // unlinked document is never found.
        IQueryable<CfdiDescargado> q = ConLigas(empresaId);

        // Por UUID, igualdad; si no, serie y folio juntos, con guion, o sólo el folio.
        q = Guid.TryParseExact(t, "D", out _)
            ? q.Where(c => c.Uuid == t)
            : q.Where(c => ((c.Serie ?? "") + (c.Folio ?? "")).ToUpper() == t
                         || ((c.Serie ?? "") + "-" + (c.Folio ?? "")).ToUpper() == t
                         || (c.Folio != null && c.Folio.ToUpper() == t));

        // 21, no 20: el 21 no se muestra, sirve para SABER si había más.
        List<DatosCfdiCadena> primeros = await Proyectar(q.OrderByDescending(c => c.Fecha).Take(MaxCoincidencias + 1))
            .ToListAsync(ct);

        // Fetching one extra row tells whether there were more: 21 rows shows 20 with truncada
        // set, while 20 rows shows all 20 without it.
        bool truncada = primeros.Count > MaxCoincidencias;
        return new BusquedaRelacionados(
            primeros.Take(MaxCoincidencias).ToList(),
            truncada);
    }

    public async Task<DatosCfdiCadena?> ObtenerAsync(int empresaId, int cfdiId, CancellationToken ct)
    {
        // Null when the id belongs to another company or the document has no links.
        return await Proyectar(ConLigas(empresaId).Where(c => c.Id == cfdiId))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Arma la cadena de documentos relacionados a partir de la partida.</summary>
    public Task<ResultadoCadena> CadenaAsync(int empresaId, DatosCfdiCadena partida, CancellationToken ct)
    {
        // The company id is captured in the lambda, so every level's lookup stays within this
        // company.
        return CadenaRelaciones.ArmarAsync(partida,
            (uuids, c) => LigasAsync(empresaId, uuids, c), ct, 10, 300);
    }

    // Los CFDI de la empresa que declaran alguna relación o que alguna relación de la empresa señala.
    private IQueryable<CfdiDescargado> ConLigas(int empresaId)
        => _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresaId
                         && (c.Relaciones.Any()
                          || _db.CfdiRelaciones.Any(r => r.UuidRelacionado == c.Uuid
                                                      && r.Cfdi.EmpresaId == empresaId)));

    private static IQueryable<DatosCfdiCadena> Proyectar(IQueryable<CfdiDescargado> q)
        => q.Select(c => new DatosCfdiCadena(c.Id, c.Uuid, c.TipoComprobante, c.Serie, c.Folio, c.Fecha,
                c.FechaPago, c.RfcEmisor, c.NombreEmisor, c.RfcReceptor, c.NombreReceptor,
                c.Total, c.Moneda, c.EsCancelado));

    // Las relaciones que declaran los documentos y las que los señalan, más los CFDI de ambos extremos.
    private async Task<LoteLigas> LigasAsync(int empresaId, IReadOnlyCollection<string> uuids, CancellationToken ct)
    {
        List<string> lista = uuids.Select(u => u.ToUpperInvariant()).ToList();

        var relaciones = _db.CfdiRelaciones.AsNoTracking().Where(r => r.Cfdi.EmpresaId == empresaId);

        // Links the given documents declare, and then links that point at them.
        List<LigaCruda> paSalida = await ALigas(relaciones.Where(r => lista.Contains(r.Cfdi.Uuid))).ToListAsync(ct);
        List<LigaCruda> paLlegada = await ALigas(relaciones.Where(r => lista.Contains(r.UuidRelacionado))).ToListAsync(ct);

        // A link between two documents in the list comes back from both queries, so it is
        // deduplicated by RelacionId.
        var ligas = paSalida.Concat(paLlegada).DistinctBy(l => l.RelacionId).ToList();

        // Both ends of every link. An end with no downloaded CFDI of this company gets no row in
        // cfdis.
        var ligados = ligas.SelectMany(l => new[] { l.UuidContenedor, l.UuidRelacionado })
                           .Distinct().ToList();

        List<DatosCfdiCadena> cfdis = await Proyectar(
                _db.Cfdis.AsNoTracking().Where(c => c.EmpresaId == empresaId && ligados.Contains(c.Uuid)))
            .ToListAsync(ct);

        return new LoteLigas(ligas, cfdis);
    }

    private static IQueryable<LigaCruda> ALigas(IQueryable<CfdiRelacion> q)
        => q.Select(r => new LigaCruda(r.Id, r.Cfdi.Uuid, r.UuidRelacionado,
                r.Origen, r.TipoRelacion, r.NumParcialidad, r.ImportePagado,
                r.MonedaDocumento, r.SaldoAnterior, r.SaldoInsoluto, r.FechaPago));
}
