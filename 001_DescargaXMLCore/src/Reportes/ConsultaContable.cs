namespace DescargaXML.Core.Reportes;

using Microsoft.Extensions.Caching.Memory;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

/// <summary>
/// Casos de uso de lectura de la contabilidad de un cliente: saldos al corte de un mes y
/// movimientos de una cuenta.
/// </summary>
public sealed class ConsultaContable
{
    private readonly ResolutorBaseAnalisis _resolutor;
    private readonly ILectorContabilidad _lector;
    private readonly IMemoryCache _cache;

    /// <summary>Crea el caso de uso con el resolutor de base, el lector y el caché.</summary>
    public ConsultaContable(
        ResolutorBaseAnalisis resolutor,
        ILectorContabilidad lector,
        IMemoryCache cache)
    {
        _resolutor = resolutor;
        _lector = lector;
        _cache = cache;
    }

    /// <summary>Indica si el tipo de una cuenta es deudor (<c>A</c>, <c>C</c>, <c>E</c> o <c>G</c>).</summary>
    public static bool EsDeudora(string tipo) => tipo is "A" or "C" or "E" or "G";

    /// <summary>
    /// Normaliza un código de cuenta para compararlo: sin espacios, sin guiones y en
    /// minúsculas.
    /// </summary>
    public static string NormalizarCodigo(string texto) =>
        new(texto.Where(c => !char.IsWhiteSpace(c) && c != '-')
                 .Select(char.ToLowerInvariant)
                 .ToArray());

    /// <summary>
    /// Saldos al corte de un período (año + mes) para una base seleccionable.
    /// </summary>
    /// <remarks>
    /// <paramref name="filtro"/> se aplica al catálogo; las cuentas resultantes se ordenan
    /// por código normalizado y recién entonces se toma la página pedida. Los saldos se
    /// piden solo para las cuentas de la página. Diciembre se consulta con el período 13.
    /// </remarks>
    public async Task<PaginaSaldosContables> SaldosAlCorteAsync(
        Empresa empresa,
        int anio,
        int mes,
        FiltroSaldos filtro,
        string? baseSolicitada,
        int posicion,
        int limite,
        CancellationToken ct)
    {
        var avisos = new List<string>();

        var resolucion = await _resolutor.ResolverAsync(empresa, baseSolicitada, new[] { anio }, ct);
        if (!resolucion.Ok)
            return new PaginaSaldosContables(resolucion, Corte: null, 0,
                Array.Empty<SaldoCuenta>(), Array.Empty<string>());

        var alias = resolucion.Alias!;
        var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, alias, ct);

        var cuentas = FiltrarCuentas(catalogo.Cuentas, filtro, avisos);

        // Orden por código para que la página sea estable.
        var ordenadas = cuentas
            .OrderBy(c => NormalizarCodigo(c.Codigo), StringComparer.Ordinal)
            .ToList();
        // Paging happens after filtering and sorting, so TotalCuentas counts every filtered
        // account. For example, posicion 20 and limite 10 give accounts 21–30.
        var pagina = ordenadas.Skip(posicion).Take(limite).ToList();

        // An empty page skips the reader call entirely.
        SaldosAlCorteContable? saldos = pagina.Count == 0
            ? null
            : await _lector.SaldosAlCorteAsync(
                alias, pagina.Select(c => c.IdCuenta).ToList(), anio, Array.Empty<int>(), ct);

        // ToDictionary expects one balance per IdCuenta; a duplicate makes it throw.
        var porCuenta = saldos?.Saldos.ToDictionary(s => s.IdCuenta)
                        ?? new Dictionary<int, SaldoAlCorteContable>();

        // December is read from period 13, as the remarks state; every other month maps to itself,
        // e.g. mes 7 reads period 7.
        var periodo = mes == 12 ? 13 : mes;

        var filas = pagina
            .Select(c =>
            {
                // An account with no balance row shows zero balances, Arrastrado false and
                // AnioOrigen equal to the requested year.
                porCuenta.TryGetValue(c.IdCuenta, out var saldo);

                return new SaldoCuenta(
                    Codigo: CruceContable.FormatearCodigo(c.Codigo, catalogo.Mascarilla),
                    Nombre: c.Nombre,
                    Tipo: c.Tipo,
                    Deudora: EsDeudora(c.Tipo),
                    Agrupador: c.CodigoAgrupador,
                    EsMayor: c.CtaMayor == 1,
                    SaldoInicialAnio: saldo?.SaldoInicialDelAnio ?? 0m,
                    SaldoAlCorte: saldo?.SaldoAlPeriodo(periodo) ?? 0m,
                    Arrastrado: saldo?.Arrastrado ?? false,
                    AnioOrigen: saldo?.AnioOrigen ?? anio);
            })
            .ToList();

        return new PaginaSaldosContables(
            resolucion,
            Corte: $"{anio:D4}-{mes:D2}",
            Total: ordenadas.Count,
            Cuentas: filas,
            Avisos: avisos);
    }

    /// <summary>
    /// Los movimientos de una cuenta en un rango de meses, página por página.
    /// </summary>
    /// <remarks>
    /// La cuenta se busca en el catálogo comparando códigos normalizados
    /// (<see cref="NormalizarCodigo"/>).
    /// </remarks>
    public async Task<PaginaMovimientosCuenta> MovimientosDeCuentaAsync(
        Empresa empresa,
        string cuenta,
        RangoMeses rango,
        string? baseSolicitada,
        int posicion,
        int limite,
        CancellationToken ct)
    {
        // The year list is inclusive, so 2023 to 2025 gives three years. If AnioHasta is below
        // AnioDesde, Enumerable.Range throws.
        var anios = Enumerable.Range(rango.AnioDesde, rango.AnioHasta - rango.AnioDesde + 1).ToList();
        var resolucion = await _resolutor.ResolverAsync(empresa, baseSolicitada, anios, ct);
        if (!resolucion.Ok)
            return new PaginaMovimientosCuenta(resolucion, null, null, 0,
                Array.Empty<MovimientoCuenta>(), null);

        var alias = resolucion.Alias!;
        var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, alias, ct);
        var buscada = NormalizarCodigo(cuenta);
        // When several catalog codes normalize to the same text, the first one in catalog order is
        // taken.
        var cta = catalogo.Cuentas
            .FirstOrDefault(c => NormalizarCodigo(c.Codigo) == buscada);

        // A missing account is reported through the message with zero rows, not through an
        // exception.
        if (cta is null)
            return new PaginaMovimientosCuenta(resolucion, null, null, 0,
                Array.Empty<MovimientoCuenta>(),
                $"La cuenta {cuenta.Trim()} no existe en la contabilidad {alias}.");

        var pagina = await _lector.MovimientosDeCuentaAsync(
            alias, cta.IdCuenta,
            desde: new PeriodoContable(rango.AnioDesde, rango.MesDesde),
            hasta: new PeriodoContable(rango.AnioHasta, rango.MesHasta),
            posicion, limite, ct);

        var movimientos = pagina.Movimientos
            .Select(m => new MovimientoCuenta(
                Poliza: EtiquetasCruceContable.Poliza(m.TipoPoliza, m.Folio),
                Fecha: m.FechaPoliza,
                Periodo: $"{m.Ejercicio:D4}-{m.Periodo:D2}",
                EsCargo: m.Cargo,
                Importe: m.Importe,
                Concepto: m.ConceptoMovimiento,
                ConceptoPoliza: m.ConceptoPoliza,
                Referencia: m.Referencia))
            .ToList();

        return new PaginaMovimientosCuenta(
            resolucion,
            Codigo: CruceContable.FormatearCodigo(cta.Codigo, catalogo.Mascarilla),
            Nombre: cta.Nombre,
            Total: pagina.Total,
            Movimientos: movimientos,
            Mensaje: null);
    }

    /// <summary>
    /// Cuentas del catálogo que cumplen el filtro. Preserva el orden del catálogo.
    /// </summary>
    private static List<CuentaCatalogoContable> FiltrarCuentas(
        IReadOnlyList<CuentaCatalogoContable> todas, FiltroSaldos f, List<string> avisos)
    {
        // Filters are exclusive and checked in order: a non-empty account list wins over the code
        // range, and the range wins over the grouping code. An empty list counts as no list.
        if (f.Cuentas is { Count: > 0 })
        {
            // Each requested code that matches no catalog code after normalizing adds a warning. A
            // code repeated in the request is warned once per repetition.
            foreach (var pedida in f.Cuentas.Where(p =>
                !todas.Any(c => NormalizarCodigo(c.Codigo) == NormalizarCodigo(p))))
            {
                avisos.Add($"La cuenta {pedida.Trim()} no existe en la contabilidad.");
            }

            var buscadas = f.Cuentas.Select(NormalizarCodigo).ToHashSet();
            return todas.Where(c => buscadas.Contains(NormalizarCodigo(c.Codigo))).ToList();
        }

        // Both ends are required; with only one end set, the range is ignored and the grouping
        // code or the full catalog applies.
        if (f.RangoDesde is not null && f.RangoHasta is not null)
        {
            string desde = NormalizarCodigo(f.RangoDesde);
            string hasta = NormalizarCodigo(f.RangoHasta);
            return todas.Where(c =>
            {
                string codigo = NormalizarCodigo(c.Codigo);
                // Both ends are inclusive and compared ordinally on normalized codes. With range
                // 11–12, "1105" is included but "1201" is not, because "1201" sorts after "12".
                return string.CompareOrdinal(codigo, desde) >= 0
                       && string.CompareOrdinal(codigo, hasta) <= 0;
            }).ToList();
        }

        if (f.Agrupador is not null)
        {
            // The grouping code matches exactly or as a dotted prefix: "102" matches "102" and
            // "102.01" but not "1020".
            return todas.Where(c => c.CodigoAgrupador is not null
                                    && (c.CodigoAgrupador == f.Agrupador
                                        || c.CodigoAgrupador.StartsWith(f.Agrupador + ".",
                                            StringComparison.Ordinal))).ToList();
        }

        return todas.ToList();
    }
}
