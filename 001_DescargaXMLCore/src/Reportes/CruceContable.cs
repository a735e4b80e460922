/*
 * Builds, for one company and a range of whole months, a cross-check between its downloaded CFDI
 * and the accounting databases linked to it, and caches the outcome per user, company and range.
 * GenerarAsync validates the range, checks the cache and the company's ADD setting, and then calls
 * CalcularAsync. CalcularAsync reads each current base through ILectorContabilidad, loads CFDI and
 * payment relations from AppDbContext, and finds which journal entries (pólizas) carry each UUID.
 * Three builders then work on that data: ConstruirAuxiliar produces the ledger per account,
 * ClasificarCfdis decides a settlement state per CFDI, and ConstruirDesconocidos lists policy
 * UUIDs with no current CFDI. All three append to one shared warning list, and Resumir totals
 * their output.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Reportes;

/// <summary>Cruce entre los CFDI de Control Agent y la contabilidad: por cada CFDI, en qué pólizas de las bases
/// de CONTPAQi está contabilizado y si se liquidó. El resultado vive <see cref="VigenciaCache"/> en memoria.</summary>
public sealed partial class CruceContable
{
    /// <summary>
    /// Passed to IMemoryCache.Set as an expiration relative to now, so a stored result is served
    /// from memory for five minutes and recomputed on the first call after that.
    /// </summary>
    public static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every query in this class on this context uses AsNoTracking, so nothing read here is tracked
    /// for saving.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly IBasesContablesEmpresa _bases;
    private readonly IMemoryCache _cache;
    private readonly ILogger<CruceContable> _logger;

    public CruceContable(AppDbContext db, ILectorContabilidad lector, IBasesContablesEmpresa bases,
        IMemoryCache cache, ILogger<CruceContable> logger)
    {
        _db = db;
        _lector = lector;
        _bases = bases;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>Clave del resultado en <see cref="IMemoryCache"/>: multiusuario y una por periodo.</summary>
    public static string ClaveCache(int usuarioId, int empresaId, RangoCruce rango)
        => $"cruce-contable:{usuarioId}:{empresaId}:{rango}";

    /// <summary>Los <see cref="IN"/> se trocean a este tamaño: el límite duro de SQL Server son 2.100 parámetros por consulta.</summary>
    private const int LoteConsulta = 500;

    /// <summary>
    /// Three-character grouping-code prefixes that select the ledger accounts. Resumir emits one
    /// group total per entry, in this order, and LadoDe splits the entries into two sides.
    /// </summary>
    private static readonly string[] GruposAuxiliar = { "105", "201", "202", "205", "206" };

    /// <summary>
    /// A second filter on CFDI type, applied in memory after the database query. Other types never
    /// reach classification.
    /// </summary>
    private static readonly string[] TiposCfdi = { "I", "E", "P" };

    /// <summary>Diferencia por debajo de la cual un importe se da por cuadrado.</summary>
    private static readonly decimal Tolerancia = 0.01m;

    /// <summary>Medio centavo: por debajo, un saldo se toma como cero.</summary>
    private static readonly decimal MedioCentavo = 0.0005m;

    /// <summary>
    /// Each guard below returns a result without figures, and none of those results is cached. Only
    /// a successful CalcularAsync is stored, so a repeated call with the same user, company and
    /// range within the cache lifetime returns the very same object.
    /// </summary>
    public async Task<ResultadoCruce> GenerarAsync(Empresa empresa, int usuarioId, RangoCruce rango,
        CancellationToken ct)
    {
        // The range check runs before the cache lookup, so an invalid range never touches the
        // cache or any database.
        if (!rango.EsValido)
        {
            return ResultadoCruce.SinCifras(EstadoLecturaCruce.RangoInvalido,
                "El rango es de 1 a 12 meses completos.", rango, null);
        }

        // The key includes the user, so two users asking about the same company and range compute
        // and cache separately.
        var clave = ClaveCache(usuarioId, empresa.Id, rango);
        if (_cache.TryGetValue(clave, out ResultadoCruce? enCache) && enCache is not null)
        {
            return enCache;
        }

        // This check comes after the cache lookup. A result cached earlier is still returned
        // during its lifetime even if the company has since lost its ADD setting.
        if (!empresa.TieneAdd)
        {
            return ResultadoCruce.SinCifras(EstadoLecturaCruce.SinAdd,
                "La empresa no tiene el ADD configurado: no hay contabilidad que cruzar.", rango, null);
        }

        try
        {
            var bases = await _bases.ObtenerAsync(empresa, ct, false);
            // Warnings about the bases are built from the full set of bases. They travel with the
            // no-current-bases result and the Ok result, but not with the read-error result.
            var avisosBases = AvisoBaseContable.De(empresa, bases);

            var vigentes = bases.Vigentes;
            // With no readable base, the message tells apart a company with no linked base at all
            // from one whose linked bases cannot be read now.
            if (vigentes.Count == 0)
            {
                return ResultadoCruce.SinCifras(EstadoLecturaCruce.SinBasesVigentes,
                    bases.Bases.Count == 0
                        ? "La empresa no tiene una contabilidad de CONTPAQi ligada."
                        : "Ninguna contabilidad de la empresa se puede leer ahora. Revisa la sección Contabilidad de la empresa.",
                    rango, avisosBases);
            }

            var resultado = await CalcularAsync(empresa, rango, vigentes, avisosBases, ct);
            // This is the only path that stores a result. The early returns and the error result
            // are recomputed on the next call.
            _cache.Set(clave, resultado, VigenciaCache);
            return resultado;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter excludes cancellation, so it propagates to the caller. Any other failure
            // while reading bases, CFDI or policies is logged with the company id and becomes an
            // ErrorLectura result without figures.
            _logger.LogWarning(ex, "No se pudo calcular el cruce contable de la empresa {EmpresaId}", empresa.Id);
            return ResultadoCruce.SinCifras(EstadoLecturaCruce.ErrorLectura,
                "No se pudo leer la contabilidad de la empresa. Revisa su base de CONTPAQi y el permiso de lectura.", rango, null);
        }
    }

    /// <summary>Lee cada base vigente (catálogo, saldos, arrastres, movimientos y UUID del periodo), cruza los CFDI
    /// de la empresa contra sus pólizas y arma el resultado con sus avisos y su resumen.</summary>
    private async Task<ResultadoCruce> CalcularAsync(Empresa empresa, RangoCruce rango, IReadOnlyList<string> vigentes,
        IReadOnlyList<AvisoBaseContable> avisosBases, CancellationToken ct)
    {
        // The steps run in a fixed order: read every base, load the range's CFDI and payment
        // relations, classify the UUIDs found in policies, fetch the policies of every UUID to be
        // shown, then mark the policies that touch a bank. The builders at the end need all of
        // this, and the account list from ConstruirAuxiliar feeds both the movements-without-UUID
        // list and the unknown-UUID rows.
        var avisos = new List<AvisoCruce>();
        // Example: a range from month 11 of one year to month 1 of the next gives periods 11, 12,
        // 13 and 14 of the first year and period 1 of the second. These periods drive the movement
        // and policy-UUID reads.
        var periodos = PeriodosDe(rango);
        var lecturas = new List<LecturaBase>();
        // Accumulated across all bases. A single warning with the total is added after the
        // builders run.
        var sinAgrupador = 0;
        // Holds an "alias year" entry for each year of the range that a base has no fiscal year
        // for. If two bases lack the same year, that year appears twice.
        var ejerciciosSinCatalogo = new List<string>();

        foreach (var alias in vigentes)
        {
            var catalogo = await _lector.CatalogoCruceAsync(alias, ct);
            sinAgrupador += catalogo.AfectablesSinAgrupador;
            // Every calendar year from AnioDesde to AnioHasta inclusive. A range inside one year
            // gives a single element.
            var anios = Enumerable.Range(rango.AnioDesde, rango.AnioHasta - rango.AnioDesde + 1).ToList();
            ejerciciosSinCatalogo.AddRange(anios.Where(a => catalogo.Ejercicios.All(e => e.Anio != a)).Select(a => $"{alias} {a}"));

            // Accounts whose grouping code is blank, too short or outside GruposAuxiliar are
            // dropped here and never enter the ledger.
            var cuentasAuxiliar = catalogo.Cuentas.Where(c => GrupoDe(c.CodigoAgrupador) is { } g && GruposAuxiliar.Contains(g)).ToList();
            var idsCuenta = cuentasAuxiliar.Select(c => c.IdCuenta).Distinct().ToList();
            // Balances are requested only for the fiscal years of the range. A year the catalog
            // lacks contributes no id and no rows.
            var idsEjercicio = catalogo.Ejercicios.Where(e => anios.Contains(e.Anio)).Select(e => e.Id).ToList();
            var saldos = (await _lector.SaldosCuentasAsync(alias, idsCuenta, idsEjercicio, ct)).ToList();

            // LeerArrastresAsync needs the balances just read, because it looks for accounts
            // missing a row there. Movements are limited to the selected accounts, but policy
            // UUIDs are read for every policy of the periods and normalized so they compare with
            // CFDI UUIDs.
            lecturas.Add(new LecturaBase
            {
                Catalogo = catalogo,
                CuentasAuxiliar = cuentasAuxiliar,
                Saldos = saldos,
                Arrastres = await LeerArrastresAsync(alias, catalogo, idsCuenta, saldos, rango, ct),
                Movimientos = await _lector.MovimientosAsync(alias, periodos, idsCuenta, ct),
                Uuids = (await _lector.UuidsPolizasAsync(alias, periodos, ct))
                    .Select(u => u with { Uuid = Uuid(u.Uuid) }).ToList(),
            });
        }

        // Los CFDI vigentes con XML de la empresa en el rango, por su fecha de flujo.
        var cfdis = (await _db.Cfdis.AsNoTracking()
                .Include(c => c.Relaciones)
                .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado
                            && c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga
                            && (c.TipoComprobante == "I" || c.TipoComprobante == "E" || c.TipoComprobante == "P"))
                .PorPeriodoFlujo(rango.Inicio, rango.FinInclusivo)
                .AsSplitQuery()
                .ToListAsync(ct))
            .Where(c => TiposCfdi.Contains(c.TipoComprobante))
            .ToList();

        // Facturas que paga cada complemento del rango.
        var facturasDeP = cfdis.Where(c => c.TipoComprobante == "P")
            .ToDictionary(c => c.Id, c => c.Relaciones
                .Where(r => r.Origen == OrigenRelacion.Pago && !string.IsNullOrWhiteSpace(r.UuidRelacionado))
                .Select(r => Uuid(r.UuidRelacionado)).ToList());

        // Complementos vigentes de la empresa (de cualquier fecha) que pagan los PPD del rango.
        var ppd = cfdis.Where(c => c.TipoComprobante == "I" && EsPpd(c)).Select(c => Uuid(c.Uuid)).Distinct().ToList();
        // Collects, keyed by normalized invoice UUID, every non-cancelled payment complement of
        // the company that names a PPD invoice of the range, with its paid amount and document
        // currency. The complement's own date is not restricted, and the IN lists go out in
        // batches through Particionar.
        var complementosDe = new Dictionary<string, List<RelacionComplemento>>();
        foreach (var lote in Particionar(ppd))
        {
            var filas = await _db.CfdiRelaciones.AsNoTracking()
                .Where(r => r.Origen == OrigenRelacion.Pago && lote.Contains(r.UuidRelacionado)
                            && r.Cfdi!.EmpresaId == empresa.Id && r.Cfdi.TipoComprobante == "P" && !r.Cfdi.EsCancelado)
                .Select(r => new { r.UuidRelacionado, Complemento = r.Cfdi!.Uuid, r.ImportePagado, r.MonedaDocumento })
                .ToListAsync(ct);
            foreach (var f in filas)
            {
                var factura = Uuid(f.UuidRelacionado);
                // The first relation of an invoice creates its list. An invoice named by three
                // relation rows ends with three entries.
                if (!complementosDe.TryGetValue(factura, out var lista))
                    complementosDe[factura] = lista = new List<RelacionComplemento>();
                lista.Add(new RelacionComplemento(Uuid(f.Complemento), f.ImportePagado, f.MonedaDocumento));
            }
        }

        // UUID de los pares de las pólizas del periodo que no son CFDI vigentes con XML de la empresa.
        var pares = lecturas.SelectMany(l => l.Uuids).ToList();
        // Every distinct UUID found in any base's policies is classified. UUIDs that belong to
        // current CFDI with XML are absent from the returned dictionary and so produce no unknown
        // row.
        var desconocidos = await ClasificarDesconocidosAsync(empresa, pares.Select(p => p.Uuid).Distinct().ToList(), ct);

        // Las pólizas de cada UUID que se va a mostrar: CFDI, sus facturas y complementos, y los desconocidos.
        var uuidsPolizas = cfdis.Select(c => Uuid(c.Uuid))
            .Concat(facturasDeP.Values.SelectMany(f => f))
            .Concat(complementosDe.Values.SelectMany(l => l.Select(x => x.Complemento)))
            .Concat(desconocidos.Keys)
            .Distinct().ToList();
        // Policies are fetched for the range's CFDI, the invoices paid by its complements, the
        // complements paying its PPD invoices and the unknown UUIDs. They are read in batches of
        // LoteConsulta across all current bases, and grouping by normalized UUID lets one UUID map
        // to policies in several bases.
        var polizas = new List<PolizaCfdiConId>();
        foreach (var lote in Particionar(uuidsPolizas))
        {
            polizas.AddRange(await _lector.PolizasDeUuidsConIdAsync(vigentes, lote, ct));
        }
        var polizasDeUuid = polizas.GroupBy(p => Uuid(p.Poliza.Uuid)).ToDictionary(g => g.Key, g => g.ToList());

        // Pólizas que tocan bancos (agrupador 102), por base.
        var conBanco = new HashSet<(string Alias, int IdPoliza)>();
        // For each base, every policy id seen in its movements, its UUID pairs or the fetched
        // policies is checked once. The set stores (alias, id) pairs because the same id can exist
        // in different bases.
        foreach (var alias in vigentes)
        {
            var ids = lecturas.Where(l => l.Catalogo.Base == alias)
                .SelectMany(l => l.Movimientos.Select(m => m.IdPoliza).Concat(l.Uuids.Select(u => u.IdPoliza)))
                .Concat(polizas.Where(p => p.Base == alias).Select(p => p.IdPoliza))
                .Distinct().ToList();
            foreach (var id in await _lector.PolizasConBancoAsync(alias, ids, ct))
                conBanco.Add((alias, id));
        }

        // Must run before the next two lines, because they read the account list it returns.
        var cuentas = ConstruirAuxiliar(rango, periodos, lecturas, conBanco, avisos);
        var filasCfdi = ClasificarCfdis(empresa, cfdis, polizasDeUuid, complementosDe, facturasDeP, conBanco, avisos);
        // A movement counts as without UUID when neither its detail GUID nor its policy resolved
        // any UUID.
        var sinUuid = cuentas.SelectMany(c => c.Movimientos).Where(m => m.Uuids.Count == 0).ToList();
        // Only pairs whose UUID was classified as unknown are passed, so every group built from
        // them has a state in the dictionary.
        var filasDesconocidos = ConstruirDesconocidos(desconocidos,
            pares.Where(p => desconocidos.ContainsKey(p.Uuid)).ToList(), polizas, lecturas, cuentas, conBanco);

        // These warnings are appended after the ones the builders added. The list ends up ordered:
        // ledger, CFDI, grouping code, fiscal year, first CFDI.
        if (sinAgrupador > 0)
            avisos.Add(new AvisoCruce(AvisoCruce.CuentasSinAgrupador,
                $"{sinAgrupador} cuenta(s) afectables no tienen código agrupador del SAT: no entran al cruce.", sinAgrupador));
        if (ejerciciosSinCatalogo.Count > 0)
            avisos.Add(new AvisoCruce(AvisoCruce.EjercicioSinCatalogo,
                $"La contabilidad no tiene dado de alta el ejercicio: {string.Join(", ", ejerciciosSinCatalogo)}.", ejerciciosSinCatalogo.Count));
        // Always queried last. Any Ok result gains this warning when the company has no CFDI or
        // the range starts before the month of its first one.
        await AvisarAntesDelPrimerCfdiAsync(empresa, rango, avisos, ct);

        return new ResultadoCruce(
            EstadoLecturaCruce.Ok,
            $"Cruce de {rango} contra {string.Join(", ", vigentes)}.",
            rango,
            vigentes,
            avisosBases,
            avisos,
            cuentas,
            filasCfdi,
            sinUuid,
            filasDesconocidos,
            Resumir(cuentas, filasCfdi, sinUuid, filasDesconocidos));
    }

    /// <summary>Para las cuentas sin fila de saldos (tipo 1) en el año, el saldo al corte que viene arrastrado
    /// de años anteriores.</summary>
    private async Task<Dictionary<(int IdCuenta, int Anio), SaldoAlCorteContable>> LeerArrastresAsync(
        string alias, CatalogoCruceContable catalogo, List<int> idsCuenta,
        List<SaldoCuentaContable> saldos, RangoCruce rango, CancellationToken ct)
    {
        // Only the first and last year of the range are examined, and a range within one year
        // reads one year. Years in between get no carried balances.
        var resultado = new Dictionary<(int IdCuenta, int Anio), SaldoAlCorteContable>();
        foreach (var anio in new[] { rango.AnioDesde, rango.AnioHasta }.Distinct())
        {
            var idEjercicio = catalogo.Ejercicios.FirstOrDefault(e => e.Anio == anio)?.Id;
            // When the base has no fiscal year for that year, every account counts as missing its
            // row.
            var conFila = idEjercicio is null ? new HashSet<int>() : saldos
                .Where(s => s.Tipo == 1 && s.IdEjercicio == idEjercicio).Select(s => s.IdCuenta).ToHashSet();
            var sinFila = idsCuenta.Where(id => !conFila.Contains(id)).ToList();
            // Skips the read entirely when every account already has its type-1 row for the year.
            if (sinFila.Count == 0) continue;

            // Only balances marked as carried are kept. The last value read for an (account, year)
            // pair wins.
            foreach (var saldo in (await _lector.SaldosAlCorteAsync(alias, sinFila, anio,
                         Array.Empty<int>(), ct)).Saldos.Where(s => s.Arrastrado))
            {
                resultado[(saldo.IdCuenta, anio)] = saldo;
            }
        }
        return resultado;
    }

    /// <summary>Aviso si el rango empieza antes del primer CFDI que tiene la empresa: sus UUID saldrán como
    /// «solo en el ADD» y no es que la contabilidad esté mal, es que en Control Agent no están.</summary>
    private async Task AvisarAntesDelPrimerCfdiAsync(Empresa empresa, RangoCruce rango, List<AvisoCruce> avisos, CancellationToken ct)
    {
        // The flow date is FechaPago for types P and N when present, otherwise Fecha. The minimum
        // covers every CFDI of the company, whatever its state or cancellation.
        var primerCfdi = await _db.Cfdis.AsNoTracking().Where(c => c.EmpresaId == empresa.Id)
            .MinAsync(c => (DateTime?)(((c.TipoComprobante == "P" || c.TipoComprobante == "N") && c.FechaPago != null ? c.FechaPago : c.Fecha)), ct);
        if (primerCfdi is null)
        {
            avisos.Add(new AvisoCruce("AntesDelPrimerCfdi",
                "Control Agent no tiene CFDI de esta empresa: los UUID de las pólizas saldrán como \"solo en el ADD\". " +
                "Para cruzarlos, descarga ese periodo del SAT.", 0));
        }
        else if (rango.Inicio < new DateTime(primerCfdi.Value.Year, primerCfdi.Value.Month, 1))
        {
            // The comparison is against the first day of that month. If the first CFDI falls
            // mid-month 3, a range starting in month 1 or 2 gets this warning and one starting in
            // month 3 does not.
            avisos.Add(new AvisoCruce("AntesDelPrimerCfdi",
                $"Control Agent tiene CFDI de esta empresa desde {primerCfdi.Value.Year:D4}-{primerCfdi.Value.Month:D2}: los UUID de " +
                "meses anteriores saldrán como \"solo en el ADD\". Para cruzarlos, descarga ese periodo del SAT.", 0));
        }
    }

    // ---------------------------------------------------------------- pasos

    private static List<PeriodoContable> PeriodosDe(RangoCruce rango)
    {
        // Each month of the range maps to itself. December also adds periods 13 and 14 of the same
        // year, so a full year yields 14 periods.
        var resultado = new List<PeriodoContable>();
        foreach (var (anio, mes) in rango.Mensualidades())
        {
            resultado.Add(new PeriodoContable(anio, mes));
            if (mes == 12)
            {
                resultado.Add(new PeriodoContable(anio, 13));
                resultado.Add(new PeriodoContable(anio, 14));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Pads the year to four digits and the period to two. Periods 13 and 14 get a text suffix
    /// instead of padding.
    /// </summary>
    public static string TextoPeriodo(int anio, int periodo) => periodo switch
    {
        13 => $"{anio:D4}-13 (ajustes)",
        14 => $"{anio:D4}-14 (cierre)",
        _ => $"{anio:D4}-{periodo:D2}",
    };

    /// <summary>
    /// Returns the first three characters of the trimmed code, so "123.45" gives "123". A null,
    /// blank or shorter code gives null, which keeps the account out of the ledger.
    /// </summary>
    private static string? GrupoDe(string? codigoAgrupador)
        => !string.IsNullOrWhiteSpace(codigoAgrupador) && codigoAgrupador!.Length >= 3
            ? codigoAgrupador.Trim()[..3] : null;

    /// <summary>
    /// Only 105 and 206 map to clients. Every other group, including any value outside
    /// GruposAuxiliar, maps to suppliers.
    /// </summary>
    private static LadoCruce LadoDe(string grupo)
        => grupo is "105" or "206"
            ? LadoCruce.Clientes : LadoCruce.Proveedores;

    /// <summary>Rellena la mascarilla de presentación con los caracteres del código, de izquierda a derecha.</summary>
    public static string FormatearCodigo(string codigo, string? mascarilla)
    {
        // With no mask, or a mask whose count of X placeholders differs from the code length, the
        // code is returned unchanged.
        if (string.IsNullOrWhiteSpace(mascarilla))
        {
            return codigo;
        }

        var hay = mascarilla!.Count(c => c is 'X' or 'x');
        if (hay == 0 || hay != codigo.Length)
        {
            return codigo;
        }

        var resultado = new System.Text.StringBuilder();
        var posicion = 0;
        foreach (var c in mascarilla)
        {
            // Each X consumes the next code character and other mask characters are copied as they
            // are. Example: code "1234567" with mask "XXX-XXXX" yields "123-4567".
            resultado.Append(c is 'X' or 'x' ? codigo[posicion++] : c);
        }
        return resultado.ToString();
    }

    /// <summary>
    /// The normalization used for every UUID comparison in this class: null is handled, then the
    /// text is trimmed and upper-cased.
    /// </summary>
    private static string Uuid(string? uuid) => (uuid ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Ignores case and surrounding whitespace. A null payment method is not PPD.
    /// </summary>
    private static bool EsPpd(CfdiDescargado c)
        => string.Equals(c.MetodoPago?.Trim(), "PPD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lazily yields consecutive slices of at most LoteConsulta items: 1,200 UUIDs give slices of
    /// 500, 500 and 200. An empty list yields nothing, so the calling loops issue no query.
    /// </summary>
    private static IEnumerable<List<T>> Particionar<T>(List<T> lista)
    {
        for (var i = 0; i < lista.Count; i += LoteConsulta)
        {
            yield return lista.GetRange(i, Math.Min(LoteConsulta, lista.Count - i));
        }
    }

    /// <summary>
    /// Rounds to two decimals, half away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Builds one ledger row per selected account and base, reconciling the stored balance rows
    /// with the movements read. The local functions below read balance rows by type and period, and
    /// two counters feed the warnings appended at the end.
    /// </summary>
    private static List<CuentaAuxiliarCruce> ConstruirAuxiliar(RangoCruce rango, List<PeriodoContable> periodos,
        List<LecturaBase> lecturas, HashSet<(string Alias, int IdPoliza)> conBanco, List<AvisoCruce> avisos)
    {
        var cuentas = new List<CuentaAuxiliarCruce>();
        var cuadradasAFalta = 0;
        var cuadradasCalculadas = 0;

        foreach (var lectura in lecturas)
        {
            var alias = lectura.Catalogo.Base;
            // If a year appears twice in the catalog, the first fiscal-year id is kept.
            var ejercicioDe = lectura.Catalogo.Ejercicios.GroupBy(e => e.Anio).ToDictionary(g => g.Key, g => g.First().Id);
            var arrastres = lectura.Arrastres;

            // Una fila de SaldoCuentaContable es (IdCuenta, IdEjercicio, Tipo); el conjunto trae tipos mezclados.
            var filas = lectura.Saldos.GroupBy(s => (s.IdCuenta, s.IdEjercicio, s.Tipo)).ToDictionary(g => g.Key, g => g.First());
            var movimientosDe = lectura.Movimientos.GroupBy(m => m.IdCuenta).ToDictionary(g => g.Key, g => g.ToList());
            // UUIDs attached to a policy as a whole, per policy id. They are deduplicated and
            // sorted ordinally so the output is stable.
            var uuidsPoliza = lectura.Uuids.Where(u => !u.EsMovimiento)
                .GroupBy(u => u.IdPoliza).ToDictionary(g => g.Key, g => g.Select(x => x.Uuid).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList());
            // UUIDs attached to one movement, keyed by policy id and normalized movement GUID.
            // Further down these take precedence over the policy-level list.
            var uuidsMovimiento = lectura.Uuids.Where(u => u.EsMovimiento && u.GuidMovimiento is not null)
                .GroupBy(u => (u.IdPoliza, GuidNorm: u.GuidMovimiento!.Trim().ToUpperInvariant()))
                .ToDictionary(g => g.Key, g => g.Select(x => x.Uuid).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList());
            var mascarilla = lectura.Catalogo.Mascarilla;
            var anioHasta = rango.AnioHasta;

            // Returns null when the catalog has no fiscal year for that year or the account has no
            // row of that type for it. Callers treat null as "not stored" and fall back.
            decimal? Toma(int cuentaId, int tipo, int anio, Func<SaldoCuentaContable, decimal> toma)
            {
                if (!ejercicioDe.TryGetValue(anio, out var idEjercicio)) return null;
                return filas.TryGetValue((cuentaId, idEjercicio, tipo), out var fila) ? toma(fila) : null;
            }
            // Reads a period of the range's last year. Importes is indexed by period minus one, so
            // period 14 reads index 13.
            decimal? Del(int cuentaId, int tipo, int periodo) => Toma(cuentaId, tipo, anioHasta, f => f.Importes[periodo - 1]);
            // The opening balance of the range. A range starting in month 4 reads period 3 of the
            // first year's row, and one starting in month 1 reads the row's SaldoIni.
            decimal? Anterior(int cuentaId, int tipo)
            {
                if (rango.MesDesde != 1)
                {
                    return Toma(cuentaId, tipo, rango.AnioDesde, f => f.Importes[rango.MesDesde - 2]);
                }
                return Toma(cuentaId, tipo, rango.AnioDesde, f => f.SaldoIni);
            }
            SaldoAlCorteContable? Arrastre(int cuentaId, int anio)
                => arrastres.TryGetValue((cuentaId, anio), out var arrastre) ? arrastre : null;
            // Adds the given type over every period of the range, including 13 and 14 when
            // December is included. A missing row makes the whole sum null, unless
            // saltarArrastrados is set and that year has a carried balance, in which case that
            // period is skipped.
            decimal? Sumar(int cuentaId, int tipo, bool saltarArrastrados)
            {
                var suma = 0m;
                foreach (var periodo in periodos)
                {
                    var v = Toma(cuentaId, tipo, periodo.Anio, f => f.Importes[periodo.Periodo - 1]);
                    if (v is null)
                    {
                        if (saltarArrastrados && Arrastre(cuentaId, periodo.Anio) is not null) continue;
                        return null;
                    }
                    suma += v.Value;
                }
                return suma;
            }

            foreach (var cuenta in lectura.CuentasAuxiliar.OrderBy(c => c.Codigo, StringComparer.Ordinal))
            {
                var movimientos = movimientosDe.TryGetValue(cuenta.IdCuenta, out var lista) ? lista : new();
                // Accounts marked EsBaja appear only when they have movements in the range.
                if (cuenta.EsBaja && movimientos.Count == 0) continue;

                // Cannot be null, because CuentasAuxiliar holds only accounts whose group is in
                // GruposAuxiliar.
                var grupo = GrupoDe(cuenta.CodigoAgrupador)!;
                // Any currency id other than null or 1 turns on the extra type 4 to 6 columns
                // built below.
                var revaluable = cuenta.IdMoneda is not null and not 1;

                // Los periodos 13 y 14 de CONTPAQi (14 es cierre) cuentan como final si tienen movimientos o saldo.
                var periodoFinal = rango.MesHasta;
                // Only when the range ends in December. Period 14 is tested after 13, so it wins
                // when both have activity.
                if (rango.MesHasta == 12)
                {
                    foreach (var p in new[] { 13, 14 })
                    {
                        bool conMovimientos = movimientos.Any(m => m.Ejercicio == anioHasta && m.Periodo == p);
                        if (conMovimientos
                            || (Toma(cuenta.IdCuenta, 2, anioHasta, f => f.Importes[p - 1]) is { } s2 && Math.Abs(s2) > 0)
                            || (Toma(cuenta.IdCuenta, 3, anioHasta, f => f.Importes[p - 1]) is { } s3 && Math.Abs(s3) > 0))
                            periodoFinal = p;
                    }
                }

                // Movement totals rounded to two decimals. The stored type 2 and type 3 sums are
                // compared against these.
                var cargos = Redondear(movimientos.Where(m => m.Cargo).Sum(m => m.Importe));
                var abonos = Redondear(movimientos.Where(m => !m.Cargo).Sum(m => m.Importe));
                var sinActividad = movimientos.Count == 0;

                // Una cuenta sin movimientos con saldo arrastrado salta los periodos que no tienen fila.
                var cargosLeidos = Sumar(cuenta.IdCuenta, 2, sinActividad);
                var abonosLeidos = Sumar(cuenta.IdCuenta, 3, sinActividad);

                // Uses the stored opening balance first, otherwise the carried balance at the
                // start of the first year.
                var saldoAnterior = Anterior(cuenta.IdCuenta, 1) ?? Arrastre(cuenta.IdCuenta, rango.AnioDesde)?.SaldoInicialDelAnio;
                // The carried balance fills a missing closing balance only for accounts with no
                // movements in the range.
                var saldoFinal = Del(cuenta.IdCuenta, 1, periodoFinal) ??
                    (sinActividad ? Arrastre(cuenta.IdCuenta, anioHasta)?.SaldoAlPeriodo(periodoFinal) : null);
                // True when any stored figure is missing. Such an account is flagged and counted
                // in the SaldosCalculados warning.
                var cargosCalculados = cargosLeidos is null || abonosLeidos is null || saldoAnterior is null || saldoFinal is null;

                // Missing stored sums fall back to the movement totals. A missing closing balance
                // is derived: opening 100 plus charges 50 minus credits 30 gives 120.
                var cargosSaldo = cargosLeidos ?? cargos;
                var abonosSaldo = abonosLeidos ?? abonos;
                var saldoInicial = saldoAnterior ?? 0m;
                var saldoCierre = saldoFinal ?? saldoInicial + cargosSaldo - abonosSaldo;

                // Sin movimientos y con saldos por debajo de medio centavo: la cuenta no sale.
                if (movimientos.Count == 0 && Math.Abs(saldoInicial) < MedioCentavo && Math.Abs(saldoCierre) < MedioCentavo)
                    continue;

                // A missing stored sum counts as matching. Otherwise both sums must be within
                // Tolerancia, so stored 1,000.00 against movements 999.99 matches, while 999.98
                // does not.
                var saldosCuadran = cargosLeidos is null || abonosLeidos is null
                    || (Math.Abs(cargosLeidos.Value - cargos) <= Tolerancia && Math.Abs(abonosLeidos.Value - abonos) <= Tolerancia);
                if (!saldosCuadran)
                    cuadradasAFalta++;
                if (cargosCalculados)
                    cuadradasCalculadas++;

                // The formatted code is what gets shown, and the raw code is kept for sorting.
                var codigo = FormatearCodigo(cuenta.Codigo, mascarilla);
                var lado = LadoDe(grupo);
                // Movements are ordered by year, period, date, policy type, folio and movement
                // number.
                var movimientosCruce = movimientos
                    .OrderBy(m => m.Ejercicio).ThenBy(m => m.Periodo).ThenBy(m => m.FechaPoliza).ThenBy(m => m.TipoPol)
                    .ThenBy(m => m.Folio).ThenBy(m => m.NumMovto)
                    .Select(m =>
                    {
                        var porGuid = m.GuidMovimiento is not null
                            && uuidsMovimiento.TryGetValue((m.IdPoliza, m.GuidMovimiento.Trim().ToUpperInvariant()), out var u1) ? u1 : null;
                        var porPoliza = uuidsPoliza.TryGetValue(m.IdPoliza, out var u2) ? u2 : null;
                        // The movement's GUID-level UUIDs win when non-empty. Otherwise the
                        // policy-level list is used, and failing that an empty list with origin
                        // Ninguno.
                        var uuids = porGuid is { Count: > 0 } ? porGuid : porPoliza ?? new List<string>();
                        var origen = porGuid is { Count: > 0 } ? OrigenUuidMovimiento.PorGuidDetalle
                            : porPoliza is { Count: > 0 } ? OrigenUuidMovimiento.PorPoliza : OrigenUuidMovimiento.Ninguno;
                        return new MovimientoCruce(
                            alias, cuenta.IdCuenta, codigo, cuenta.Nombre, grupo, lado,
                            m.IdPoliza, m.TipoPoliza, m.Folio, m.FechaPoliza, m.Ejercicio, m.Periodo,
                            TextoPeriodo(m.Ejercicio, m.Periodo), m.NumMovto, m.Cargo, m.Importe, m.ImporteME,
                            Vacio(m.ConceptoMovimiento), Vacio(m.ConceptoPoliza), m.Referencia, uuids, origen,
                            conBanco.Contains((alias, m.IdPoliza)));
                    }).ToList();

                // The revaluation columns are filled only for revaluable accounts. They use types
                // 4, 5 and 6, and their sums never skip carried periods.
                cuentas.Add(new CuentaAuxiliarCruce(
                    alias, cuenta.IdCuenta, cuenta.Codigo, codigo, cuenta.Nombre, cuenta.CodigoAgrupador, grupo, lado,
                    revaluable, cuenta.EsBaja, saldoInicial, cargosSaldo, abonosSaldo, saldoCierre,
                    revaluable ? Anterior(cuenta.IdCuenta, 4) : null,
                    revaluable ? Sumar(cuenta.IdCuenta, 5, false) : null,
                    revaluable ? Sumar(cuenta.IdCuenta, 6, false) : null,
                    revaluable ? Del(cuenta.IdCuenta, 4, periodoFinal) : null,
                    !saldosCuadran, cargosCalculados, movimientosCruce));
            }
        }

        // Each counter yields one warning carrying its count. Both counters span every base.
        if (cuadradasAFalta > 0)
        {
            avisos.Add(new AvisoCruce(
                "SaldosSinCuadrar",
                $"{cuadradasAFalta} cuenta(s) tienen cargos o abonos en los saldos de CONTPAQi que no coinciden con sus movimientos: " +
                "puede que la base necesite recalcular saldos.", cuadradasAFalta));
        }
        if (cuadradasCalculadas > 0)
        {
            avisos.Add(new AvisoCruce(
                "SaldosCalculados",
                $"{cuadradasCalculadas} cuenta(s) no tienen todas las filas de saldos en CONTPAQi: sus saldos se calcularon de los movimientos.",
                cuadradasCalculadas));
        }

        // The final order is by base, then raw code, both ordinal, whatever order the bases were
        // read in.
        return cuentas.OrderBy(c => c.Base, StringComparer.Ordinal).ThenBy(c => c.CodigoCrudo, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Blank text becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Clasifica los UUID de las pólizas que no tienen un CFDI vigente con XML en la empresa:
    /// cancelado, sin XML o sólo en el ADD. Los que son retenciones de la empresa no se cuentan.</summary>
    private async Task<Dictionary<string, EstadoUuidDesconocido>> ClasificarDesconocidosAsync(
        Empresa empresa, List<string> uuids, CancellationToken ct)
    {
        var desconocidos = new Dictionary<string, EstadoUuidDesconocido>();
        // An empty input returns at once, without querying.
        if (uuids.Count == 0)
        {
            return desconocidos;
        }

        var ajenos = new HashSet<string>();      // vigentes con XML: están en la empresa
        var cancelados = new HashSet<string>();  // EsCancelado
        var sinXml = new HashSet<string>();      // sin XML o con error de descarga

        // First pass: looks up the UUIDs among the company's CFDI in batches and sorts each match
        // into one of the three sets. Within one record, cancellation is checked before state.
        foreach (var lote in Particionar(uuids))
        {
            var conocidos = await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresa.Id && lote.Contains(c.Uuid))
                .Select(c => new { c.Uuid, c.EsCancelado, c.Estado })
                .ToListAsync(ct);

            foreach (var c in conocidos)
            {
                var uuid = Uuid(c.Uuid);
                // If a UUID matches several records it can land in more than one set. The final
                // loop resolves this by checking ajenos first, then cancelados, then sinXml.
                if (c.EsCancelado)
                {
                    cancelados.Add(uuid);
                    continue;
                }
                var estado = c.Estado;
                if (estado is EstadoCfdi.Conocido or EstadoCfdi.ErrorDescarga)
                {
                    sinXml.Add(uuid);
                    continue;
                }
                ajenos.Add(uuid);
            }
        }

        // Only UUIDs not found among the CFDI are looked up among the company's retentions.
        var porConsultar = uuids.Where(u => !ajenos.Contains(u) && !cancelados.Contains(u) && !sinXml.Contains(u)).ToList();
        var enRetenciones = new HashSet<string>();
        foreach (var lote in Particionar(porConsultar))
        {
            var conocidas = await _db.Retenciones.AsNoTracking()
                .Where(r => r.EmpresaId == empresa.Id && lote.Contains(r.Uuid))
                .Select(r => r.Uuid)
                .ToListAsync(ct);
            foreach (var un in conocidas)
            {
                enRetenciones.Add(Uuid(un));
            }
        }

        // Final classification in input order. A UUID found only among retentions gets no entry,
        // and so no row later.
        foreach (var uuid in uuids)
        {
            if (ajenos.Contains(uuid)) continue;
            if (cancelados.Contains(uuid))
            {
                desconocidos[uuid] = EstadoUuidDesconocido.Cancelado;
                continue;
            }
            if (sinXml.Contains(uuid))
            {
                desconocidos[uuid] = EstadoUuidDesconocido.SinXml;
                continue;
            }
            if (!enRetenciones.Contains(uuid))
            {
                desconocidos[uuid] = EstadoUuidDesconocido.SoloEnAdd;
            }
        }
        return desconocidos;
    }

    /// <summary>Una fila por UUID desconocido y póliza, con las cuentas de los movimientos que lo llevan.</summary>
    private static List<UuidDesconocidoCruce> ConstruirDesconocidos(
        Dictionary<string, EstadoUuidDesconocido> desconocidos, List<UuidPolizaContable> pares,
        List<PolizaCfdiConId> polizas, List<LecturaBase> lecturas,
        List<CuentaAuxiliarCruce> cuentas, HashSet<(string Alias, int IdPoliza)> conBanco)
    {
        // One policy header per (base, id). Duplicates keep the first.
        var polizaDe = polizas
            .GroupBy(p => (p.Base, p.IdPoliza))
            .ToDictionary(g => g.Key, g => g.First().Poliza);

        // Maps each movement that has a GUID to its ledger account in the same base. A movement
        // whose account is not in the ledger gets a null account and is left out below.
        var movimientoPorGuid = new Dictionary<(string Alias, int IdPoliza, string Guid), (MovimientoContable Mov, CuentaAuxiliarCruce? Cuenta)>();
        foreach (var lectura in lecturas)
        {
            var cuentaPorId = cuentas.Where(c => c.Base == lectura.Catalogo.Base)
                .ToDictionary(c => c.IdCuenta);
            foreach (var mov in lectura.Movimientos.Where(m => m.GuidMovimiento is not null))
            {
                movimientoPorGuid[(lectura.Catalogo.Base, mov.IdPoliza, mov.GuidMovimiento!.Trim().ToUpperInvariant())] =
                    (mov, cuentaPorId.TryGetValue(mov.IdCuenta, out var c) ? c : null);
            }
        }

        var filas = new List<UuidDesconocidoCruce>();
        // One row per UUID, base and policy. A UUID carried by three policies gives three rows.
        foreach (var grupo in pares.GroupBy(p => (p.Uuid, p.Base, p.IdPoliza)))
        {
            var (uuid, alias, idPoliza) = grupo.Key;
            var estado = desconocidos[uuid];
            // A policy that was not fetched leaves the header fields of the row empty or zero.
            var poliza = polizaDe.TryGetValue((alias, idPoliza), out var p) ? p : null;
            var mapeados = new HashSet<string>();
            var cuentasUuid = new List<CuentaUuidCruce>();
            foreach (var origen in grupo.Where(x => x.EsMovimiento && x.GuidMovimiento is not null))
            {
                var guidNorm = origen.GuidMovimiento!.Trim().ToUpperInvariant();
                // A GUID that repeats within the group contributes its account only once.
                if (!mapeados.Add(guidNorm)) continue;
                if (!movimientoPorGuid.TryGetValue((alias, idPoliza, guidNorm), out var ma)) continue;
                var (mov, cta) = ma;
                if (cta is null) continue;
                cuentasUuid.Add(new CuentaUuidCruce(cta.Codigo, cta.Nombre, mov.Cargo, mov.Importe));
            }
            // Accounts are sorted by code, with charges before credits, then by amount.
            cuentasUuid = cuentasUuid.OrderBy(c => c.Codigo, StringComparer.Ordinal).ThenByDescending(c => c.EsCargo).ThenBy(c => c.Importe).ToList();

            // The flag before the account list is true when any pair linked the UUID to a movement
            // rather than to the whole policy.
            filas.Add(new UuidDesconocidoCruce(
                uuid, estado, alias, idPoliza, poliza?.TipoPoliza ?? "",
                poliza?.Folio ?? 0, poliza?.Fecha,
                poliza?.Ejercicio ?? 0, poliza?.Periodo ?? 0,
                poliza is null ? "" : TextoPeriodo(poliza.Ejercicio, poliza.Periodo),
                conBanco.Contains((alias, idPoliza)),
                grupo.Any(x => x.EsMovimiento),
                cuentasUuid));
        }
        // Rows are ordered by the state's enum value first, then base, year, period, folio and
        // UUID.
        return filas.OrderBy(u => u.Estado).ThenBy(u => u.Base, StringComparer.Ordinal)
            .ThenBy(u => u.Ejercicio).ThenBy(u => u.Periodo).ThenBy(u => u.Folio).ThenBy(u => u.Uuid, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Decides per CFDI how it appears in the policies and whether it was settled, checking in this
    /// order. Any own policy touching a bank settles it directly. A payment complement without one
    /// can be settled by bank policies of the invoices it pays, in its own month. An invoice
    /// without policies stays SinPoliza. A PPD invoice with policies adds up its complements' bank
    /// payments. Anything else is only provisioned.
    /// </summary>
    private List<CfdiCruce> ClasificarCfdis(Empresa empresa, List<CfdiDescargado> cfdis,
        Dictionary<string, List<PolizaCfdiConId>> polizasDeUuid, Dictionary<string, List<RelacionComplemento>> complementosDe,
        Dictionary<int, List<string>> facturasDeP, HashSet<(string Alias, int IdPoliza)> conBanco, List<AvisoCruce> avisos)
    {
        PolizaCruce Convertir(PolizaCfdiConId p) => new(p.Base, p.IdPoliza, p.Poliza.TipoPoliza, p.Poliza.Folio, p.Poliza.Fecha,
            p.Poliza.Ejercicio, p.Poliza.Periodo, TextoPeriodo(p.Poliza.Ejercicio, p.Poliza.Periodo), conBanco.Contains((p.Base, p.IdPoliza)));
        // Policies of a UUID, sorted by year, period, type and folio. An unknown UUID gives an
        // empty list.
        List<PolizaCruce> Polizas(string uuid) => polizasDeUuid.TryGetValue(uuid, out var h)
            ? h.Select(Convertir).OrderBy(p => p.Ejercicio).ThenBy(p => p.Periodo).ThenBy(p => p.TipoPoliza, StringComparer.Ordinal).ThenBy(p => p.Folio).ToList()
            : new List<PolizaCruce>();

        int sinTipoCambio = 0, pagosSinImporte = 0;
        var filas = new List<CfdiCruce>();

        foreach (var c in cfdis)
        {
            var uuid = Uuid(c.Uuid);
            var esP = c.TipoComprobante == "P";
            // A CFDI is emitted when the issuer RFC equals the company's, ignoring case. The
            // counterparty shown is then the receiver, otherwise the issuer.
            var sentido = string.Equals(c.RfcEmisor, empresa.Rfc, StringComparison.OrdinalIgnoreCase) ? "Emitida" : "Recibida";
            var emitida = sentido == "Emitida";

            // El documento completo en su moneda y en pesos: los complementos lo llevan en la suya.
            decimal totalDoc;
            decimal? totalMxn;
            string moneda;
            if (esP)
            {
                // For a payment complement the amounts come from the payment itself. The currency
                // falls back to the CFDI currency and then MXN, and the peso amount uses the
                // stored MXN figure if present, otherwise it is converted with the payment
                // exchange rate.
                moneda = (c.PagoMoneda ?? c.Moneda ?? "MXN").Trim();
                totalDoc = c.PagoMonto ?? 0m;
                totalMxn = c.PagoMontoMxn ?? ConversionMoneda.AMxn(totalDoc, moneda, c.PagoTipoCambio);
            }
            else
            {
                moneda = string.IsNullOrWhiteSpace(c.Moneda) ? "MXN" : c.Moneda.Trim();
                totalDoc = c.Total;
                totalMxn = ConversionMoneda.AMxn(c.Total, c.Moneda, c.TipoCambio);
            }
            // Converts paid and pending amounts with the same currency and rate chosen above. Null
            // stays null.
            decimal? Convertido(decimal? v) => v is null ? null : ConversionMoneda.AMxn(v.Value, esP ? moneda : c.Moneda, esP ? c.PagoTipoCambio : c.TipoCambio);
            // A total that could not be converted counts toward the CfdiSinTipoCambio warning, and
            // Resumir adds it to the peso totals as zero.
            if (totalMxn is null) sinTipoCambio++;

            var polizasPago = Polizas(uuid);
            var tipo = c.TipoComprobante;

            var estado = EstadoCruceCfdi.SinPoliza;
            var via = ViaCruce.Ninguna;
            var polizasComplemento = new List<PolizaCruce>();
            decimal? pagado = null, pendiente = null;
            bool pagosIncompletos = false;

            // A complement settled this way keeps pagado and pendiente null. An invoice settled
            // this way counts as fully paid.
            if (polizasPago.Any(p => p.TocaBanco))
            {
                estado = EstadoCruceCfdi.Liquidado;
                via = ViaCruce.Directo;
                if (!esP)
                {
                    pagado = totalDoc;
                    pendiente = 0m;
                }
            }
            else if (esP)
            {
                // Only bank policies of the paid invoices in the same year and month as the
                // complement's flow date count. A complement of month 6 whose invoice's bank
                // policy sits in period 7 is not settled here.
                var fecha = c.FechaFlujo();
                var facturas = facturasDeP.TryGetValue(c.Id, out var f) ? f.Distinct() : Enumerable.Empty<string>();
                foreach (var factura in facturas)
                {
                    polizasComplemento.AddRange(Polizas(factura).Where(p => p.TocaBanco && p.Ejercicio == fecha.Year && p.Periodo == fecha.Month));
                }
                if (polizasComplemento.Count > 0)
                {
                    estado = EstadoCruceCfdi.Liquidado;
                    via = ViaCruce.PorFactura;
                }
                else if (polizasPago.Count > 0)
                {
                    // Own policies with no bank leave the complement only provisioned. With no own
                    // policies it stays SinPoliza.
                    estado = EstadoCruceCfdi.SoloProvisionado;
                }
            }
            else if (polizasPago.Count == 0)
            {
                estado = EstadoCruceCfdi.SinPoliza;
                // Un PPD sin póliza propia puede tener pagos en pólizas de banco de sus complementos.
                if (tipo == "I" && EsPpd(c))
                {
                    // Bank policies of its complements are listed, but the invoice stays SinPoliza
                    // with no amounts and is flagged with pagosIncompletos.
                    foreach (var complemento in complementosDe.TryGetValue(uuid, out var l) ? l : new())
                    {
                        polizasComplemento.AddRange(Polizas(complemento.Complemento).Where(p => p.TocaBanco));
                    }
                    polizasComplemento = polizasComplemento.Distinct().ToList();
                    pagosIncompletos = polizasComplemento.Count > 0;
                }
            }
            else if (tipo == "I" && EsPpd(c))
            {
                // Adds what each complement with a bank policy paid. A complement without
                // ImportePagado counts as the whole total and is counted for a warning. Example: a
                // total of 1,000 with complements of 600 and 400 is Liquidado with 0 pending; only
                // the 600 gives LiquidadoParcial with 400 pending; none gives SoloProvisionado.
                var acumulado = 0m;
                foreach (var complemento in complementosDe.TryGetValue(uuid, out var l) ? l : new())
                {
                    var ps = Polizas(complemento.Complemento).Where(p => p.TocaBanco).ToList();
                    if (ps.Count == 0) continue;
                    polizasComplemento.AddRange(ps);
                    if (complemento.ImportePagado is null)
                    {
                        acumulado += totalDoc;
                        pagosSinImporte++;
                    }
                    else
                    {
                        acumulado += complemento.ImportePagado.Value;
                    }
                }
                polizasComplemento = polizasComplemento.Distinct().ToList();

                pagado = acumulado;
                // Overpayment leaves pending at zero rather than negative.
                pendiente = Math.Max(0m, totalDoc - acumulado);
                // Settled when the sum is within Tolerancia of the total. The sum must also be
                // positive, so a zero total with no payments is not settled.
                if (acumulado >= totalDoc - Tolerancia && acumulado > 0)
                {
                    estado = EstadoCruceCfdi.Liquidado;
                    via = ViaCruce.PorComplemento;
                    pendiente = 0m;
                }
                else if (acumulado > 0)
                {
                    estado = EstadoCruceCfdi.LiquidadoParcial;
                    via = ViaCruce.PorComplemento;
                }
                else
                {
                    estado = EstadoCruceCfdi.SoloProvisionado;
                }
            }
            else
            {
                // Reached by egress documents and non-PPD invoices that have own policies, none of
                // them touching a bank.
                estado = EstadoCruceCfdi.SoloProvisionado;
            }

            // No lleva cuenta por pagar: todo el documento está pendiente.
            if (!esP && estado == EstadoCruceCfdi.SoloProvisionado && pagado is null)
            {
                pagado = 0m;
                pendiente = totalDoc;
            }

            // Series and folio are joined with a space, skipping blanks. If both are blank the
            // description becomes null.
            var descripcion = string.Join(" ", new[] { c.Serie, c.Folio }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
            filas.Add(new CfdiCruce(
                c.Id, uuid, tipo, sentido,
                c.MetodoPago, descripcion.Length == 0 ? null : descripcion,
                c.Fecha, c.FechaPago,
                emitida ? c.RfcReceptor : c.RfcEmisor,
                (emitida ? c.NombreReceptor : c.NombreEmisor) ?? "",
                moneda, totalDoc, totalMxn,
                estado, via, c.TipoComprobante == "E",
                pagado, pendiente,
                Convertido(pagado), Convertido(pendiente),
                polizasPago, polizasComplemento, pagosIncompletos));
        }

        // Both warnings carry their counts, which are added across every CFDI of the range.
        if (sinTipoCambio > 0)
            avisos.Add(new AvisoCruce("CfdiSinTipoCambio",
                $"{sinTipoCambio} CFDI en moneda extranjera no traen tipo de cambio: no se suman en pesos.", sinTipoCambio));
        if (pagosSinImporte > 0)
            avisos.Add(new AvisoCruce("ComplementoSinImportePagado",
                $"{pagosSinImporte} complemento(s) de pago no traen el importe pagado: se tomaron como pagados por completo.", pagosSinImporte));

        // Rows are ordered by CFDI date, then UUID.
        return filas.OrderBy(c => c.Fecha).ThenBy(c => c.Uuid, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Counts distinct UUIDs, optionally of one state only. A UUID that sits in several policies
    /// counts once.
    /// </summary>
    private static int Distintos(List<UuidDesconocidoCruce> lista, EstadoUuidDesconocido? estado)
        => lista.Where(u => estado is null || u.Estado == estado)
            .Select(u => u.Uuid).Distinct().Count();

    private static ResumenCruce Resumir(List<CuentaAuxiliarCruce> cuentas, List<CfdiCruce> cfdis,
        List<MovimientoCruce> sinUuid, List<UuidDesconocidoCruce> desconocidos)
    {
        // One total per entry of GruposAuxiliar, including groups with no accounts, which get zero
        // figures.
        var totalesGrupo = GruposAuxiliar.Select(g =>
        {
            var delGrupo = cuentas.Where(c => c.Grupo == g).ToList();
            return new TotalGrupoCruce(
                g, LadoDe(g),
                delGrupo.Count,
                Redondear(delGrupo.Sum(c => c.SaldoInicial)),
                Redondear(delGrupo.Sum(c => c.Cargos)),
                Redondear(delGrupo.Sum(c => c.Abonos)),
                Redondear(delGrupo.Sum(c => c.SaldoFinal)));
        }).ToList();

        // CFDI totals per direction, type and state. Unconverted peso totals are added as zero.
        var totalesCfdi = cfdis.GroupBy(c => (c.Sentido, c.Tipo, c.Estado))
            .Select(g => new TotalCfdiCruce(g.Key.Sentido, g.Key.Tipo, g.Key.Estado, g.Count(), Redondear(g.Sum(c => c.TotalMxn ?? 0m))))
            .OrderBy(t => t.Sentido, StringComparer.Ordinal).ThenBy(t => t.Tipo, StringComparer.Ordinal).ThenBy(t => t.Estado)
            .ToList();

        // The last figure counts rows, meaning UUID-policy pairs, unlike the distinct UUID counts
        // just before it.
        return new ResumenCruce(
            totalesGrupo,
            cuentas.Count,
            cuentas.Count(c => c.SaldosSinCuadrar),
            cuentas.Sum(c => c.Movimientos.Count),
            totalesCfdi,
            sinUuid.Count,
            Redondear(sinUuid.Where(m => m.EsCargo).Sum(m => m.Importe)),
            Redondear(sinUuid.Where(m => !m.EsCargo).Sum(m => m.Importe)),
            Distintos(desconocidos, null),
            Distintos(desconocidos, EstadoUuidDesconocido.Cancelado),
            Distintos(desconocidos, EstadoUuidDesconocido.SinXml),
            Distintos(desconocidos, EstadoUuidDesconocido.SoloEnAdd),
            desconocidos.Count);
    }

    /// <summary>Lo leído de una base contable: catálogo, cuentas del auxiliar, saldos, arrastres de cada cuenta,
    /// movimientos y UUID del periodo.</summary>
    private sealed class LecturaBase
    {
        public required CatalogoCruceContable Catalogo { get; init; }
        public required List<CuentaCruceContable> CuentasAuxiliar { get; init; }
        public required List<SaldoCuentaContable> Saldos { get; init; }
        /// <summary>
        /// Carried balances keyed by account and year, present only for the first and last year of
        /// the range.
        /// </summary>
        public required Dictionary<(int IdCuenta, int Anio), SaldoAlCorteContable> Arrastres { get; init; }
        public required IReadOnlyList<MovimientoContable> Movimientos { get; init; }
        /// <summary>
        /// UUIDs are already normalized. Each pair says whether it belongs to one movement, through
        /// its GUID, or to the whole policy.
        /// </summary>
        public required IReadOnlyList<UuidPolizaContable> Uuids { get; init; }
    }

    /// <summary>
    /// One payment relation of an invoice: the normalized complement UUID, the amount paid, which
    /// may be null, and the document currency.
    /// </summary>
    private sealed record RelacionComplemento(string Complemento, decimal? ImportePagado, string? MonedaDocumento);
}
