using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Conceptos (partidas) de los CFDI de ingreso, egreso y traslado. Cada CFDI se une
/// con sus partidas (<see cref="CfdiDescargado.Conceptos"/>) y se hace un plano: el neto
/// (importe - descuento), el paso a MXN con el tipo de cambio y las sumas se calculan
/// en el servidor.
/// </summary>
public sealed class ConsultaConceptos
{
    /// <summary>
    /// Only PendientesDeLeerAsync uses this, and it queries the full CFDI table rather than the
    /// filtered set.
    /// </summary>
    private readonly AppDbContext _db;
    // El conjunto de CFDI ya filtrado (visibilidad + parámetros) que usa el resto de los reportes.
    private readonly IQueryable<CfdiDescargado> _cfdis;
    private readonly string? _claveProdServ;
    private readonly string? _descripcion;

    public ConsultaConceptos(AppDbContext db, IQueryable<CfdiDescargado> cfdis,
        string? claveProdServ = null, string? descripcion = null)
    {
        _db = db;
        _cfdis = cfdis;
        // Blank or whitespace input becomes null, meaning no filter. Any other input is trimmed.
        _claveProdServ = string.IsNullOrWhiteSpace(claveProdServ) ? null : claveProdServ.Trim();
        _descripcion = string.IsNullOrWhiteSpace(descripcion) ? null : descripcion.Trim();
    }

    /// <summary>Página de partidas (una fila por partida del CFDI).</summary>
    public async Task<(int Total, IReadOnlyList<PartidaConcepto> Partidas)> PartidasAsync(
        int pagina, int tamano, CancellationToken ct = default)
    {
        // A page below 1 becomes 1, and the size is held between 1 and 500. Example: page 3 with
        // size 50 skips 100 rows.
        pagina = Math.Max(1, pagina);
        tamano = Math.Clamp(tamano, 1, 500);

        var consulta = Ordenadas(Filtradas());
        // Counts every matching row, ignoring the page. This is a separate query from the page
        // fetch.
        var total = await consulta.CountAsync(ct);
        var filas = await consulta
            .Skip((pagina - 1) * tamano)
            .Take(tamano)
            .ToListAsync(ct);

        // Mapear is a C# method, so it runs after the rows are fetched and is not part of the SQL.
        return (total, filas.Select(Mapear).ToList());
    }

    /// <summary>Todas las partidas que cumplen el filtro, para exportar a Excel.</summary>
    public async Task<IReadOnlyList<PartidaConcepto>> TodasLasPartidasAsync(CancellationToken ct = default)
    {
        // No paging. Every matching row is loaded into memory.
        var filas = await Ordenadas(Filtradas()).ToListAsync(ct);
        return filas.Select(Mapear).ToList();
    }

    /// <summary>
    /// Lo que se compró y se vendió, agrupado por producto y servicio. Cada partida
    /// se lleva a MXN con el tipo de cambio de su CFDI (igual que <see cref="TarjetasAsync"/>).
    /// Con <paramref name="separarContraparte"/> cada producto se desglosa por proveedor o cliente.
    /// </summary>
    public async Task<IReadOnlyList<GrupoProducto>> PorProductoAsync(
        bool separarContraparte, CancellationToken ct = default)
    {
        // Las sumas se hacen en la base de datos y se redondean aquí.
        var grupos = await Agrupado(separarContraparte).ToListAsync(ct);

        // Sorting happens in memory, after rounding. The ordinal tie-breakers keep the order fixed
        // when the keys are equal.
        return grupos
            .Select(g =>
            {
                var facturado = Redondear(g.Facturado);
                var notas = Redondear(g.Notas);

                // The VAT figure is the rounded VAT on income minus the rounded VAT on credit
                // notes. Each side is rounded separately, as in NetoAsync.
                return new GrupoProducto(
                    g.Emitida ? "Emitida" : "Recibida",
                    g.Clave ?? "",
                    g.Descripcion,
                    g.Rfc,
                    g.Nombre,
                    g.Unidad,
                    g.Cfdis,
                    (decimal)Math.Round(g.Cantidad, 6, MidpointRounding.AwayFromZero),
                    facturado,
                    notas,
                    Redondear(g.IvaI) - Redondear(g.IvaE));
            })
            .OrderByDescending(g => g.Neto)
            .ThenBy(g => g.ClaveProdServ, StringComparer.Ordinal)
            .ThenBy(g => g.Descripcion, StringComparer.Ordinal)
            .ThenBy(g => g.RfcContraparte, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// El agrupado de <see cref="PorProductoAsync"/>, antes de traerse a memoria.
    /// Solo partidas de ingreso (I) y egreso (E). Se agrupa por la clave y por la
    /// <b>descripción normalizada</b> (trim + mayúsculas + espacios dobles reducidos),
    /// para que la misma descripción escrita con otros espacios o mayúsculas no se
    /// parta en renglones distintos.
    ///
    /// El agrupado va ANTES de Select(), y el resultado se proyecta a un objeto
    /// interno (<see cref="GrupoPlano"/>) que se traduce completo a SQL.
    /// </summary>
    /// <param name="separarContraparte">
    /// true separa a cada proveedor o cliente; false reúne todo.
    /// </param>
    private IQueryable<GrupoPlano> Agrupado(bool separarContraparte) =>
        Filtradas()
            .Where(p => p.Tipo == "I" || p.Tipo == "E")
            .GroupBy(p => new
            {
                p.Emitida,
                Clave = p.ClaveProdServ,
                Desc = p.Descripcion.Trim().ToUpper()
                        .Replace("  ", " ").Replace("  ", " "),
                Rfc = separarContraparte ? p.RfcContraparte : ""
            })
            .Select(g => new GrupoPlano
            {
                Emitida = g.Key.Emitida,
                Clave = g.Key.Clave,
                Descripcion = g.Max(p => p.Descripcion) ?? "",
                Rfc = g.Key.Rfc,
                Nombre = separarContraparte ? g.Max(p => p.NombreContraparte) : null,
                Unidad = g.Max(p => p.ClaveUnidad),
                Cfdis = g.Select(p => p.CfdiId).Distinct().Count(),

                Cantidad = g.Sum(p => (double)p.Cantidad),

                Facturado = g.Sum(p =>
                    p.Tipo == "I"
                        ? (double?)((p.Importe - (p.Descuento ?? 0m)) * p.Fx)
                        : (double?)null),

                Notas = g.Sum(p =>
                    p.Tipo == "E"
                        ? (double?)((p.Importe - (p.Descuento ?? 0m)) * p.Fx)
                        : (double?)null),

                IvaI = g.Sum(p =>
                    p.Tipo == "I"
                        ? (double?)(p.IvaTrasladado * p.Fx)
                        : (double?)null),

                IvaE = g.Sum(p =>
                    p.Tipo == "E"
                        ? (double?)(p.IvaTrasladado * p.Fx)
                        : (double?)null)
            });

    /// <summary>
    /// Returns the generated SQL text without running the query.
    /// </summary>
    internal string SqlFiltradas()
        => Ordenadas(Filtradas()).ToQueryString();
    internal string SqlPorProducto(bool separarContraparte)
        => Agrupado(separarContraparte).ToQueryString();

    /// <summary>
    /// Cifras resumen de las partidas filtradas. Los netos solo toman en cuenta
    /// conceptos de ingreso (I) y egreso (E).
    /// </summary>
    public async Task<TarjetasConceptos> TarjetasAsync(CancellationToken ct = default)
    {
        // This query is reused by each count and sum below. Each await is its own round trip.
        var consulta = Filtradas();

        var partidas = await consulta.CountAsync(ct);
        var cfdis = await consulta.Select(p => p.CfdiId).Distinct().CountAsync(ct);
        // Counts the rows with a null factor. NetoAsync filters these rows out, so they appear in
        // neither net amount.
        var sinTipoCambio = await consulta.CountAsync(p => p.Fx == null, ct);

        // Emitted items are those whose emitter RFC equals the company RFC. Every other item
        // counts as received.
        var netoEmitidas = await NetoAsync(consulta.Where(p => p.Emitida), ct);
        var netoRecibidas = await NetoAsync(consulta.Where(p => !p.Emitida), ct);

        return new TarjetasConceptos(partidas, cfdis, netoEmitidas, netoRecibidas, sinTipoCambio);
    }

    // El neto es importe - descuento, multiplicado por el tipo de cambio. Se suma en
    // la base de datos y se redondea aquí; ingresos y egresos se separan en el WHERE,
    // así que las partidas de tipo T no aportan nada.
    private static async Task<decimal> NetoAsync(IQueryable<Plano> consulta, CancellationToken ct)
    {
        var ingresos = await consulta
            .Where(p => p.Tipo == "I" && p.Fx != null)
            .SumAsync(p => (double?)((p.Importe - (p.Descuento ?? 0m)) * p.Fx), ct);

        var egresos = await consulta
            .Where(p => p.Tipo == "E" && p.Fx != null)
            .SumAsync(p => (double?)((p.Importe - (p.Descuento ?? 0m)) * p.Fx), ct);

        // Each sum is rounded on its own before the subtraction. When no rows match, SUM returns
        // null and Redondear turns it into 0. Example: 1000.005 in income and 200.004 in credit
        // notes give 1000.01 - 200.00 = 800.01.
        return Redondear(ingresos) - Redondear(egresos);
    }

    /// <summary>
    /// CFDI de ingreso, egreso o traslado de las empresas indicadas que tienen archivo
    /// y cuyos conceptos aún no se han leído. No usa los filtros de fecha ni de estado
    /// del reporte.
    /// </summary>
    public Task<int> PendientesDeLeerAsync(
        IReadOnlyCollection<int> empresaIds, CancellationToken ct = default)
        => FiltroEmpresas.PorEmpresas(_db.Cfdis.AsNoTracking(), empresaIds)
            .CountAsync(c =>
                (c.TipoComprobante == "I" ||
                 c.TipoComprobante == "E" ||
                 c.TipoComprobante == "T") &&
                c.RutaArchivo != null &&
                !c.LecturaFiscalV15,
                ct);

    // Solo ingresos, egresos y traslados. Se desenrolla cada CFDI con sus partidas:
    // el SelectMany se traduce a un INNER JOIN.
    private IQueryable<Plano> Planos()
        => _cfdis
            .Where(c => c.TipoComprobante == "I" ||
                        c.TipoComprobante == "E" ||
                        c.TipoComprobante == "T")
            .SelectMany(
                c => c.Conceptos,
                (c, k) => new Plano
                {
                    CfdiId = c.Id,
                    NumConcepto = k.NumConcepto,
                    Tipo = c.TipoComprobante,
                    Fecha = c.Fecha,
                    Serie = c.Serie,
                    Folio = c.Folio,
                    Uuid = c.Uuid,
                    EmpresaId = c.EmpresaId,
                    EmpresaRfc = c.Empresa.Rfc,
                    Emitida = c.RfcEmisor == c.Empresa.Rfc,
                    // La contraparte y su nombre se deciden en SQL con un CASE, sin leer XML.
                    RfcContraparte = c.RfcEmisor == c.Empresa.Rfc
                        ? c.RfcReceptor
                        : c.RfcEmisor,
                    NombreContraparte = c.RfcEmisor == c.Empresa.Rfc
                        ? c.NombreReceptor
                        : c.NombreEmisor,
                    Moneda = (c.Moneda ?? "").Trim().ToUpper(),
                    TipoCambio = c.TipoCambio,
                    Fx = (c.Moneda ?? "").Trim().ToUpper() == "" ||
                         (c.Moneda ?? "").Trim().ToUpper() == "MXN"
                            ? (decimal?)1m
                            : ((c.Moneda ?? "").Trim().ToUpper() == "XXX"
                                ? (decimal?)0m
                                : (c.TipoCambio > 0 ? c.TipoCambio : null)),

                    ClaveProdServ = k.ClaveProdServ,
                    NoIdentificacion = k.NoIdentificacion,
                    ClaveUnidad = k.ClaveUnidad,
                    Unidad = k.Unidad,
                    Descripcion = k.Descripcion,
                    Cantidad = k.Cantidad,
                    ValorUnitario = k.ValorUnitario,
                    Importe = k.Importe,
                    Descuento = k.Descuento,
                    IvaTrasladado = k.IvaTrasladado,
                    IepsTrasladado = k.IepsTrasladado,
                    IsrRetenido = k.IsrRetenido,
                    IvaRetenido = k.IvaRetenido
                });

    /// <summary>Aplica a las partidas los filtros propios de la hoja de conceptos:
    /// prefijo de la clave de producto y búsqueda en la descripción.</summary>
    private IQueryable<Plano> Filtradas()
    {
        var consulta = Planos();

        // Prefix match on the product key. Items with a null key are excluded whenever this filter
        // is set.
        if (_claveProdServ is not null)
            consulta = consulta.Where(p => p.ClaveProdServ != null &&
                                           p.ClaveProdServ.StartsWith(_claveProdServ));

        if (_descripcion is not null)
        {
            // The search text is upper-cased here and the column with UPPER in SQL. This makes the
            // match case-insensitive whatever the column collation.
            var buscado = _descripcion.ToUpperInvariant();
            consulta = consulta.Where(p => p.Descripcion.ToUpper().Contains(buscado));
        }

        return consulta;
    }

    /// <summary>
    /// Newest date first. CfdiId then NumConcepto break ties, so rows with the same date keep one
    /// order between pages, and each CFDI's items stay together in item order.
    /// </summary>
    private static IQueryable<Plano> Ordenadas(IQueryable<Plano> consulta)
        => consulta
            .OrderByDescending(p => p.Fecha)
            .ThenByDescending(p => p.CfdiId)
            .ThenBy(p => p.NumConcepto);

    private static PartidaConcepto Mapear(Plano p)
        => new(p.CfdiId, p.NumConcepto, p.Fecha, p.Tipo, p.Serie, p.Folio, p.Uuid,
            p.EmpresaId, p.EmpresaRfc,
            p.Emitida ? "Emitida" : "Recibida",
            p.RfcContraparte, p.NombreContraparte, p.Moneda, p.TipoCambio,
            p.ClaveProdServ, p.NoIdentificacion, p.ClaveUnidad, p.Unidad,
            p.Descripcion, p.Cantidad, p.ValorUnitario, p.Importe, p.Descuento,
            p.IvaTrasladado, p.IepsTrasladado, p.IsrRetenido, p.IvaRetenido);

    // Como el resto de los reportes: la suma de las partidas en la base de datos y el
    // redondeo a centavos aquí, no la suma de los centavos ya redondeados.
    private static decimal Redondear(double? suma)
        => (decimal)Math.Round(suma ?? 0u, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Fila plana hacia la que se desenrolla una partida con los datos de su CFDI.
    /// El neto y la conversión de moneda se calculan en el servidor.
    /// </summary>
    private sealed class Plano
    {
        public int CfdiId { get; set; }
        public int NumConcepto { get; set; }
        /// <summary>
        /// Only "I", "E" or "T" reach here. Planos filters out every other type.
        /// </summary>
        public string Tipo { get; set; } = "";
        public DateTime Fecha { get; set; }
        public string? Serie { get; set; }
        public string? Folio { get; set; }
        public string Uuid { get; set; } = "";
        public int EmpresaId { get; set; }
        public string EmpresaRfc { get; set; } = "";
        /// <summary>
        /// True when the emitter RFC equals the company RFC.
        /// </summary>
        public bool Emitida { get; set; }
        /// <summary>
        /// The receiver when the item is emitted, otherwise the emitter.
        /// </summary>
        public string RfcContraparte { get; set; } = "";
        public string? NombreContraparte { get; set; }
        /// <summary>
        /// Trimmed and upper-cased. A null currency becomes an empty string.
        /// </summary>
        public string Moneda { get; set; } = "";
        public decimal? TipoCambio { get; set; }
        /// <summary>
        /// Conversion factor to MXN, worked out in SQL. An empty currency or MXN gives 1 and XXX
        /// gives 0. Any other currency uses TipoCambio when it is above zero; otherwise the factor
        /// is null. Example: USD at 17.5 with Importe 100 and Descuento 10 gives (100 - 10) × 17.5
        /// = 1575.00.
        /// </summary>
        public decimal? Fx { get; set; }

        public string? ClaveProdServ { get; set; }
        public string? NoIdentificacion { get; set; }
        public string? ClaveUnidad { get; set; }
        public string? Unidad { get; set; }
        public string Descripcion { get; set; } = "";
        public decimal Cantidad { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal Importe { get; set; }
        public decimal? Descuento { get; set; }
        public decimal? IvaTrasladado { get; set; }
        public decimal? IepsTrasladado { get; set; }
        public decimal? IsrRetenido { get; set; }
        public decimal? IvaRetenido { get; set; }
    }

    /// <summary>Fila intermedia de la agrupación por producto (una por grupo).</summary>
    private sealed class GrupoPlano
    {
        public bool Emitida { get; set; }
        /// <summary>
        /// The key can be null. It becomes an empty string in GrupoProducto.
        /// </summary>
        public string? Clave { get; set; }
        public string Descripcion { get; set; } = "";
        /// <summary>
        /// Empty when the counterparty is not split out, so all counterparties fall into one group.
        /// </summary>
        public string Rfc { get; set; } = "";
        public string? Nombre { get; set; }
        public string? Unidad { get; set; }
        /// <summary>
        /// Distinct CFDI count. A CFDI with several items in the same group counts once.
        /// </summary>
        public int Cfdis { get; set; }
        /// <summary>
        /// Summed as double in SQL and rounded to six decimals when mapped.
        /// </summary>
        public double Cantidad { get; set; }
        public double? Facturado { get; set; }
        public double? Notas { get; set; }
        public double? IvaI { get; set; }
        public double? IvaE { get; set; }
    }
}
