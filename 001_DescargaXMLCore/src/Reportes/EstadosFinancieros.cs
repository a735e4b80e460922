/*
 * Builds a company's balance sheet, its income statements for the requested months and for the
 * fiscal year to date, and a set of financial ratios, all read from one or more CONTPAQi
 * accounting databases. GenerarAsync checks the requested and comparative ranges, serves a cached
 * result for the same user and request, and picks the bases in Vigente state. CalcularAsync then
 * loads each needed year's balances and movements, chooses one base per fiscal year, and loads
 * their catalogs. It classifies every major account by the first segment of its SAT grouping code,
 * measures both ranges, totals them by category, and assembles the statements together with
 * warnings. All intermediate state lives in a Contexto built for each call, and only results with
 * state Ok go into the memory cache.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace DescargaXML.Core.Reportes;

/// <summary>Estados financieros de la empresa leídos de su(s) contabilidad(es) de CONTPAQi: balance general y estado de resultados (con comparativo) más razones financieras.</summary>
public sealed class EstadosFinancieros
{
    private readonly ILectorContabilidad _lector;
    private readonly IBasesContablesEmpresa _bases;
    /// <summary>
    /// The same cache holds finished results and, through CatalogoContableEnCache, the account
    /// catalogs.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly ILogger<EstadosFinancieros> _logger;

    /// <summary>
    /// Ok results stay cached this long. A request with SinCache skips the lookup but still stores
    /// its fresh result.
    /// </summary>
    public static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    /// <summary>Diferencia tolerable al cruzar acumulado contra periodo y contra abonos menos cargos (redondeo).</summary>
    private const decimal Tolerancia = 0.01m;

    public EstadosFinancieros(ILectorContabilidad lector, IBasesContablesEmpresa bases, IMemoryCache cache, ILogger<EstadosFinancieros> logger)
    {
        _lector = lector;
        _bases = bases;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>Usuario, empresa y lo que se pidió. Una empresa cacheada no se sirve a quien no es dueño de ella.</summary>
    public static string ClaveCache(int usuarioId, int empresaId, SolicitudEstadosFinancieros s) =>
        $"estados-financieros:{usuarioId}:{empresaId}:{s.Rango}:{s.ComparativoResuelto?.ToString() ?? "-"}:{s.Base?.Trim().ToLowerInvariant() ?? "-"}";

    /// <summary>
    /// The checks run in a fixed order: requested range, comparative, cache, ADD, bases, then
    /// calculation. An invalid range or comparative is therefore rejected before the cache is
    /// consulted, and a cached result is returned before the ADD and bases are checked.
    /// </summary>
    public async Task<ResultadoEstadosFinancieros> GenerarAsync(
        Empresa empresa, int usuarioId, SolicitudEstadosFinancieros solicitud, CancellationToken ct)
    {
        var rango = solicitud.Rango;
        if (!rango.EsValido)
            return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.RangoInvalido,
                $"El periodo es de 1 a {24} meses completos (aaaa-mm).", rango);

        var comp = solicitud.ComparativoResuelto;
        // In explicit mode, a comparative that did not resolve counts as invalid. In the other
        // modes a null comparative just means the report has no comparative column.
        if (solicitud.Comparativo == ModoComparativo.Explicito && (comp is null || !comp.Value.EsValido))
            return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.RangoInvalido,
                $"El comparativo es de 1 a {24} meses completos (aaaa-mm).", rango);
        // This catches a comparative that did resolve but is not valid, whatever mode produced it.
        if (comp is { } c && !c.EsValido)
            return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.RangoInvalido,
                "El comparativo queda fuera de los años permitidos.", rango);

        // The user id is part of the key, so one user's cached result is never returned to another
        // user for the same company.
        var clave = ClaveCache(usuarioId, empresa.Id, solicitud);
        if (!solicitud.SinCache && _cache.TryGetValue<ResultadoEstadosFinancieros>(clave, out var guardado) && guardado is not null)
            return guardado;

        if (!empresa.TieneAdd)
            return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.SinAdd,
                "La empresa no tiene el ADD configurado: no hay contabilidad que leer.", rango);

        try
        {
            // SinCache is passed on, so a forced refresh also re-reads the list of bases.
            var bases = await _bases.ObtenerAsync(empresa, ct, sinCache: solicitud.SinCache);
            // Un aviso por cada base que sí tiene contabilidad pero no se puede usar ahora. Y no solo cuando
            // no hay ninguna vigente: si hay una del ADD y otra vencida, el reporte sale clasificando solo la del
            // ADD y callarlo es mostrar datos incompletos sin aviso.
            var avisos = AvisoBaseContable.De(empresa, bases)
                .Select(a => new AvisoEstados("BasesNoVigentes",
                    TextosBaseContable.Aviso(a, "Revisa la sección Contabilidad de la empresa.")))
                .ToList();
            // Only bases in state Vigente are read from here on.
            var vigentes = bases.Bases.Where(b => b.Estado == EstadoBaseContable.Vigente).ToList();
            // The message tells two cases apart: the company has no linked base at all, or it has
            // bases but none of them is vigente.
            if (vigentes.Count == 0)
                return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.SinBasesVigentes,
                    bases.Bases.Count == 0
                        ? "La empresa no tiene una contabilidad de CONTPAQi ligada."
                        : "Ninguna contabilidad de la empresa se puede leer ahora. Revisa la sección Contabilidad de la empresa.",
                    rango, avisos);
            // The base parameter is trimmed and compared case-insensitively against the vigente
            // aliases. A name that is not vigente is rejected, and the message lists the aliases
            // that are.
            if (!string.IsNullOrWhiteSpace(solicitud.Base))
            {
                var elegida = vigentes.FirstOrDefault(b => string.Equals(b.Alias, solicitud.Base.Trim(), StringComparison.OrdinalIgnoreCase));
                if (elegida is null)
                    return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.SinBasesVigentes,
                        $"La contabilidad \"{solicitud.Base.Trim()}\" no es una de las vigentes de la empresa ({string.Join(", ", vigentes.Select(v => v.Alias))}).", rango, avisos);
                // From here on, the per-year decision only sees the one chosen base.
                vigentes = [elegida];
            }

            var resultado = await CalcularAsync(solicitud, rango, comp, vigentes, avisos, ct);
            // Only Ok results are cached, so ElegirBase and other non-Ok outcomes are recomputed
            // on every request.
            if (resultado.Estado == EstadoEstadosFinancieros.Ok)
                _cache.Set(clave, resultado, VigenciaCache);
            return resultado;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any exception other than cancellation is logged and turned into ErrorLectura.
            // Cancellation propagates to the caller.
            _logger.LogWarning(ex, "No se pudieron calcular los estados financieros de la empresa {EmpresaId}", empresa.Id);
            return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.ErrorLectura,
                "No se pudo leer la contabilidad de la empresa. Revisa su base de CONTPAQi y el permiso de lectura.", rango);
        }
    }

    // ---------- cálculo ----------

    private async Task<ResultadoEstadosFinancieros> CalcularAsync(
        SolicitudEstadosFinancieros solicitud, RangoMeses rango, RangoMeses? comp,
        IReadOnlyList<BaseContableRevisada> vigentes, List<AvisoEstados> avisos, CancellationToken ct)
    {
        // Every cache and accumulator used by the calculation hangs off this context, which lives
        // only for this call.
        var ctx = new Contexto { Vigentes = vigentes };

        // 1) Una contabilidad por ejercicio (la del ADD si él la tiene), y el catálogo de cada una que se use.
        var aniosNecesarios = AniosDe(rango).Concat(comp is null ? [] : AniosDe(comp.Value)).Distinct().OrderBy(a => a).ToList();
        // Holds one entry per alias that needs a choice, together with every fiscal year in which
        // that alias was ambiguous.
        var paraElegir = new List<BaseParaElegir>();
        // The loop runs over the years of both ranges, merged and sorted. For example,
        // 2023-11..2024-02 with a comparative of 2022-11..2023-02 gives 2022, 2023, 2024.
        foreach (var anio in aniosNecesarios)
        {
            // Every vigente base is loaded for the year, even though only one will be used,
            // because the decision below reads each base's TieneSaldosPropios and TieneAlgo. Those
            // lambdas index ctx.Datos directly, so they would throw if a base had not been loaded.
            foreach (var b in vigentes)
                await CargarAsync(ctx, b.Alias, anio, ct);

            var decision = ReglaBaseEjercicio.Decidir(anio, vigentes,
                tieneSaldosPropios: b => ctx.Datos[(b.Alias, anio)].TieneSaldosPropios,
                tieneAlgo: b => ctx.Datos[(b.Alias, anio)].TieneAlgo);
            // The alias stored here may be null; that year then adds nothing to the measures.
            ctx.BasePorAnio[anio] = decision.Alias;

            if (decision.Aviso is { } aviso)
                avisos.Add(aviso);
            // Years for the same alias are merged into one entry. For example, an alias that is
            // ambiguous in 2023 and in 2024 ends up as one entry with [2023, 2024], moved to the
            // end of the list.
            if (decision.HayQueElegir)
                foreach (var b in decision.Candidatas)
                {
                    var anios = paraElegir.FirstOrDefault(p => p.Alias == b.Alias)?.Ejercicios ?? [];
                    paraElegir.RemoveAll(p => p.Alias == b.Alias);
                    paraElegir.Add(new BaseParaElegir(b.Alias, b.Nombre, b.EsDelAdd, [.. anios, anio]));
                }
        }
        // A single ambiguous year stops the whole report before any catalog is loaded, and the
        // result carries no figures.
        if (paraElegir.Count > 0)
            return ResultadoEstadosFinancieros.SinCifras(EstadoEstadosFinancieros.ElegirBase,
                "Hay más de una contabilidad con saldos del mismo ejercicio y ninguna es la del ADD: elige una (parámetro base).",
                rango, avisos, paraElegir);

        // This key always exists, because AnioHasta is one of the years processed above. The base
        // of the cutoff year is the one whose classification prevails.
        var aliasCorte = ctx.BasePorAnio[rango.AnioHasta];
        var basesUsadas = new List<string>();
        // The order here matters. CatalogoAsync uses TryAdd into ctx.Info, so for each account
        // code the catalog loaded first wins: the cutoff base first, then the comparative's cutoff
        // base, then the rest.
        if (aliasCorte is not null) basesUsadas.Add(aliasCorte);
        if (comp is { } cr && ctx.BasePorAnio[cr.AnioHasta] is { } aliasComp) basesUsadas.Add(aliasComp);
        basesUsadas.AddRange(ctx.BasePorAnio.Values.Where(v => v is not null).Select(v => v!));
        // Distinct keeps the first occurrence, so the load order above is preserved. It is
        // case-insensitive, like the Catalogos dictionary.
        foreach (var alias in basesUsadas.Distinct(StringComparer.OrdinalIgnoreCase))
            await CatalogoAsync(ctx, alias, ct);

        // 2) Medir. El rango del corte manda la clasificación; el del comparativo, solo cuenta dentro de su rango
        //    (lo que no cae en él, su ejercicio o base lo cubre con saldos al cierre o nada, como los otros rangos).
        var actual = Medir(rango, ctx);
        var medidaComp = comp is null ? null : Medir(comp.Value, ctx);

        // Stays null without a comparative; Razones then falls back to the current range's day
        // count.
        var compDias = comp?.Dias;
        // Totals use ctx.Info, the merged classification, while the per-account figures were
        // signed with each base's own catalog.
        var ta = Totales(actual, ctx.Info);
        var tc = medidaComp is null ? null : Totales(medidaComp, ctx.Info);

        // 3) Estados.
        var balance = ArmarBalance(actual, medidaComp, ta, tc, ctx.Info);
        // Two income statements come out of each measure: the requested months, which may span
        // years, and January through the cutoff month of the cutoff year.
        var ingresosGastos = ArmarResultados(actual.Periodo, medidaComp?.Periodo, ta.Periodo, tc?.Periodo, ctx.Info, TituloUtilidadPeriodo);
        var acumulado = ArmarResultados(actual.Acumulado, medidaComp?.Acumulado, ta.Acumulado, tc?.Acumulado, ctx.Info, TituloUtilidadAcumulada);

        // The count covers every out-of-date code from both measures, but the message lists at
        // most ten of them, in ordinal order.
        if (ctx.Desactualizadas.Count > 0)
            avisos.Add(new AvisoEstados("SaldosDeMayorDesactualizados",
                $"Saldos de mayor desactualizados: en {ctx.Desactualizadas.Count} cuenta(s) de mayor la suma de sus subcuentas no coincide con su saldo ({string.Join(", ", ctx.Desactualizadas.Order().Take(10))}). CONTPAQi los recalcula con la actualización de saldos."));

        // The array pairs each measure with its totals. The comparative pair is skipped when there
        // is no comparative.
        foreach (var (m, t, etiqueta) in new[] { (actual, ta, "actual"), (medidaComp, tc, "comparativo") })
        {
            if (m is null || t is null) continue;
            // Both sides add up abonos minus cargos over the results accounts. They can differ by
            // more than the tolerance when ctx.Info classifies a code differently from the catalog
            // that signed its figure.
            if (Math.Abs(t.Periodo.Utilidad - m.DirectaPeriodo) >= Tolerancia
                || Math.Abs(t.Acumulado.Utilidad - m.DirectaAcumulado) >= Tolerancia)
                avisos.Add(new AvisoEstados("UtilidadNoCoincide",
                    $"La utilidad ({etiqueta}) no coincide con abonos menos cargos de las cuentas de resultados; revisa las cuentas sin clasificar."));
            // PasivoMasCapital includes the accumulated profit through CapitalContable. A nonzero
            // difference here means the balance does not square.
            var cuadre = t.Activo - t.PasivoMasCapital;
            if (Math.Abs(cuadre) >= Tolerancia)
                avisos.Add(new AvisoEstados("BalanceDescuadrado",
                    $"El balance ({etiqueta}) no cuadra: activo menos pasivo y capital da {cuadre:N2}."));
        }

        // 4) Observadas: cuentas de mayor con cifras y con naturaleza contraria o sin clasificación.
        var observadas = ctx.Info.Values
            .Where(m => (actual.Balance.ContainsKey(m.Codigo) || actual.Periodo.ContainsKey(m.Codigo) || actual.Acumulado.ContainsKey(m.Codigo)
                        || (medidaComp?.Balance.ContainsKey(m.Codigo) ?? false) || (medidaComp?.Periodo.ContainsKey(m.Codigo) ?? false) || (medidaComp?.Acumulado.ContainsKey(m.Codigo) ?? false))
                        && (m.NaturalezaContraria || m.Rubro == RubroFinanciero.SinClasificar))
            .OrderBy(m => m.Codigo)
            .Select(m => new CuentaObservada(m.Codigo, m.Nombre,
                m.Tipo.ToString(), m.Agrupador, m.Rubro))
            .ToList();

        // The SortedSet yields codes in ordinal order. At most ten are shown, followed by "..."
        // when there are more.
        if (ctx.ClasificadasDistinto.Count > 0)
            avisos.Add(new AvisoEstados("ClasificacionDistintaEntreBases",
                $"{ctx.ClasificadasDistinto.Count} código(s) de cuenta ({string.Join(", ", ctx.ClasificadasDistinto.Take(10))}{(ctx.ClasificadasDistinto.Count > 10 ? ", ..." : "")}) " +
                $"se clasifican distinto en las contabilidades usadas; se aplica la clasificación de la contabilidad del corte ({aliasCorte})."));

        // Only observed accounts are counted, that is, unclassified accounts with figures in some
        // measure.
        var cuentasSinClasificar = observadas.Count(o => o.Rubro == RubroFinanciero.SinClasificar);
        if (cuentasSinClasificar > 0)
            avisos.Add(new AvisoEstados("CuentasSinClasificar",
                $"{cuentasSinClasificar} cuenta(s) de mayor con saldo no tienen agrupador SAT clasificable: salen en \"Sin clasificar\" y cuentan en los totales."));

        // Years with no base are left out of BasesPorEjercicio.
        return new ResultadoEstadosFinancieros
        {
            Estado = EstadoEstadosFinancieros.Ok,
            Rango = rango,
            Comparativo = comp,
            BasesPorEjercicio = ctx.BasePorAnio.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!),
            BaseUsada = aliasCorte,
            Avisos = avisos,
            Balance = balance,
            ResultadosPeriodo = ingresosGastos,
            ResultadosAcumulado = acumulado,
            Razones = Razones(ta, rango.Dias, tc, compDias),
            CuentasObservadas = observadas,
        };
    }

    /// <summary>
    /// Returns every year from the first to the last inclusive. For example, 2023..2025 gives 2023,
    /// 2024, 2025.
    /// </summary>
    private static IEnumerable<int> AniosDe(RangoMeses r) => Enumerable.Range(r.AnioDesde, r.AnioHasta - r.AnioDesde + 1);

    // ---------- carga ----------

    private async Task CargarAsync(Contexto ctx, string alias, int anio, CancellationToken ct)
    {
        // Loading is memoized per alias and year, so the per-year loop never reads the same pair
        // twice.
        if (ctx.Datos.ContainsKey((alias, anio))) return;
        var bal = await _lector.SaldosAlCorteAsync(alias, null, anio, [anio], ct);
        var d = new DatosAnio();
        // If two balances share an account id, the later one overwrites the earlier.
        foreach (var s in bal.Saldos) d.Saldos[s.IdCuenta] = s;
        // Movement type 2 goes to Cargos and type 3 to Abonos; any other type is ignored.
        foreach (var m in bal.CargosYAbonos)
            switch (m.Tipo)
            {
                case 2: d.Cargos[m.IdCuenta] = m.Importes; break;
                case 3: d.Abonos[m.IdCuenta] = m.Importes; break;
            }
        ctx.Datos[(alias, anio)] = d;
    }

    private async Task CatalogoAsync(Contexto ctx, string alias, CancellationToken ct)
    {
        // Each alias is loaded once per calculation, compared case-insensitively.
        if (ctx.Catalogos.ContainsKey(alias)) return;
        // En caché: el catálogo lo repiten la pestaña Catálogo y Balanza.
        var cat = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, alias, ct);
        // ToDictionary throws on a repeated IdCuenta. That exception ends as ErrorLectura in
        // GenerarAsync.
        var porId = cat.Cuentas.ToDictionary(c => c.IdCuenta);
        var mayores = new Dictionary<int, Mayor>();
        foreach (var c in cat.Cuentas)
        {
            if (c.CtaMayor != 1) continue; // cuenta de mayor
            // The type is the first character after trimming, uppercased. An empty type becomes a
            // space, which the next check rejects.
            char t = string.IsNullOrEmpty(c.Tipo) ? ' ' : char.ToUpperInvariant(c.Tipo.Trim()[0]);
            // Types A to H are kept. A through F are balance types and G and H are results types.
            // Accounts of any other type are not mayors, so their subaccounts find no mayor.
            if (t is < 'A' or > 'H') continue;
            // A, C, E and G are debit-nature (deudora) types; the other kept types are
            // credit-nature.
            mayores[c.IdCuenta] = new Mayor
            {
                Id = c.IdCuenta,
                Codigo = c.Codigo.Trim(),
                Nombre = c.Nombre.Trim(),
                Tipo = t,
                Agrupador = c.CodigoAgrupador,
                Deudora = t is 'A' or 'C' or 'E' or 'G',
                Mascarilla = cat.Mascarilla,
            };
        }
        // Subcuentas afectables hacia su mayor (lo recorre el árbol; soporta varios niveles y codigoagrupador heredado).
        foreach (var c in cat.Cuentas.OrderBy(c => c.Codigo, StringComparer.Ordinal))
        {
            // Only posting accounts are attached, and never mayors or accounts with CtaMayor 4.
            if (!c.Afectable || c.CtaMayor == 1 || c.CtaMayor == 4) continue;
            var padreId = c.IdCuentaSuperior;
            // The walk goes up at most 30 parents. It stops at a missing parent, at an account
            // with no parent, or at the first mayor ancestor.
            for (int guard = 0; padreId is int pid && guard < 30; guard++)
            {
                if (!porId.TryGetValue(pid, out var padre)) break;
                // Only the nearest mayor ancestor receives the subaccount; the walk does not
                // continue above it.
                if (mayores.TryGetValue(padre.IdCuenta, out var mayor))
                {
                    char t = string.IsNullOrEmpty(c.Tipo) ? ' ' : char.ToUpperInvariant(c.Tipo.Trim()[0]);
                    // The subaccount keeps its own nature from its own type. A blank type counts
                    // as credit-nature.
                    mayor.Subs.Add((c.IdCuenta, t is 'A' or 'C' or 'E' or 'G'));
                    // Subaccounts are visited in ordinal code order, so a mayor without a grouping
                    // code inherits the one from its first subaccount in that order that has one.
                    if (string.IsNullOrWhiteSpace(mayor.Agrupador) && !string.IsNullOrWhiteSpace(c.CodigoAgrupador))
                        mayor.Agrupador = c.CodigoAgrupador;
                    break;
                }
                padreId = padre.IdCuentaSuperior;
            }
        }
        // Classification runs after the subaccounts are attached, so an inherited grouping code
        // counts.
        foreach (var m in mayores.Values) Clasificar(m);
        var lista = mayores.Values.OrderBy(m => m.Codigo, StringComparer.Ordinal).ToList();
        ctx.Catalogos[alias] = new CatalogoBase { Alias = alias, Mayores = lista };
        // When a code is already present, the catalog loaded earlier keeps it. A different Rubro
        // or Signo is only recorded, and the first classification stays in use.
        foreach (var m in lista)
            if (!ctx.Info.TryAdd(m.Codigo, m))
            {
                // La misma cuenta puede clasificarse distinto en otra base: se avisa, no se mezcla en silencio.
                if (ctx.Info[m.Codigo].Rubro != m.Rubro || ctx.Info[m.Codigo].Signo != m.Signo)
                    ctx.ClasificadasDistinto.Add(m.Codigo);
            }
    }

    // ---------- el agrupador SAT manda sobre el código de la cuenta ----------

    /// <summary>El primer segmento del agrupador: "101.01.xx" -> 101; "401.07" -> 401.</summary>
    internal static int? Nivel1De(string? agrupador)
    {
        // A null or blank grouping code gives null, which later classifies the account as
        // SinClasificar.
        if (string.IsNullOrWhiteSpace(agrupador)) return null;
        var s = agrupador.Trim();
        var punto = s.IndexOf('.');
        if (punto >= 0) s = s[..punto];
        // NumberStyles.None accepts digits only. A segment with a sign, a letter or an inner
        // space, such as "A01", gives null.
        return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// The ranges leave gaps. Values such as 100, 200 or 800 and up, and a null level, give no
    /// rubro.
    /// </summary>
    internal static RubroFinanciero? RubroDe(int? nivel1) => nivel1 switch
    {
        >= 101 and <= 149 => RubroFinanciero.ActivoCortoPlazo,
        >= 150 and <= 199 => RubroFinanciero.ActivoLargoPlazo,
        >= 201 and <= 249 => RubroFinanciero.PasivoCortoPlazo,
        >= 250 and <= 299 => RubroFinanciero.PasivoLargoPlazo,
        >= 301 and <= 399 => RubroFinanciero.Capital,
        >= 401 and <= 499 => RubroFinanciero.Ingresos,
        >= 501 and <= 599 => RubroFinanciero.Costos,
        >= 601 and <= 699 => RubroFinanciero.Gastos,
        >= 701 and <= 799 => RubroFinanciero.ResultadoFinanciamiento,
        _ => null,
    };

    /// <summary>
    /// The comparison uses the enum's underlying value, so every rubro at or below Capital counts
    /// as balance.
    /// </summary>
    internal static bool EsRubroDeBalance(RubroFinanciero r) => r is <= RubroFinanciero.Capital;

    /// <summary>Naturaleza a la que apunta el rubro (sin mirar el agrupador): los de activo, costos, gastos y financiamiento, deudora.</summary>
    internal static bool EsperadaDeudora(RubroFinanciero r) => r is <= RubroFinanciero.ActivoLargoPlazo
        or RubroFinanciero.Costos or RubroFinanciero.Gastos or RubroFinanciero.ResultadoFinanciamiento;

    /// <summary>
    /// Only balance rubros map to a group. Results rubros and SinClasificar give null.
    /// </summary>
    private static Grupo? GrupoDeRubro(RubroFinanciero r) => r switch
    {
        RubroFinanciero.ActivoCortoPlazo or RubroFinanciero.ActivoLargoPlazo => Grupo.Activo,
        RubroFinanciero.PasivoCortoPlazo or RubroFinanciero.PasivoLargoPlazo => Grupo.Pasivo,
        RubroFinanciero.Capital => Grupo.Capital,
        _ => null,
    };

    /// <summary>
    /// Sets Nivel1, Rubro, Grupo, Signo and NaturalezaContraria on the mayor. It must run after the
    /// grouping code is final.
    /// </summary>
    private static void Clasificar(Mayor m)
    {
        m.Nivel1 = Nivel1De(m.Agrupador);
        var rubro = RubroDe(m.Nivel1);

        // Un agrupador que no corresponde con el tipo de cuenta (activo en un mayor de resultados, etc.) se ignora:
        // si no, el descuadre se vuelve ilocalizable; mejor queda en "Sin clasificar" y reportado.
        if (rubro is null || EsRubroDeBalance(rubro.Value) != m.EsBalance)
        {
            // An unclassified account keeps NaturalezaContraria false, so it is reported as
            // SinClasificar rather than as contrary.
            m.Rubro = RubroFinanciero.SinClasificar;
            // En balance se conserva el grupo por el tipo de cuenta.
            if (m.EsBalance)
            {
                // Balance types map to groups this way: A and B are activo, C and D pasivo, E and
                // F capital.
                m.Grupo = m.Tipo is 'A' or 'B' ? Grupo.Activo : m.Tipo is 'C' or 'D' ? Grupo.Pasivo : Grupo.Capital;
                // For example, an A account (deudora, activo) gets +1, a B account (credit-nature,
                // activo) gets -1, and a C account (credit-nature, pasivo) gets +1.
                m.Signo = m.Deudora == (m.Grupo == Grupo.Activo) ? 1 : -1;
            }
            else m.Signo = 1;
            // A results account that goes unclassified keeps Grupo null and Signo +1, and its
            // figure is carried raw.
            return;
        }

        m.Rubro = rubro.Value;
        m.Grupo = GrupoDeRubro(rubro.Value);

        // For example, an Ingresos rubro expects a credit-nature account, so a type G (deudora)
        // account there gets Signo -1.
        bool debe = EsperadaDeudora(rubro.Value);
        m.Signo = m.Deudora == debe ? 1 : -1;

        // Nivel1 is non-null here because a rubro was found, and that requires a level.
        m.NaturalezaContraria = NaturalezaAnomala(m.EsBalance, m.Tipo, m.Deudora, m.Nivel1!.Value, rubro.Value);
    }

    /// <summary>
    /// Naturaleza contraria a la que le toca a la cuenta, que se señala para revisión.
    /// </summary>
    internal static bool NaturalezaAnomala(bool esBalance, char tipo, bool deudora, int nivel1, RubroFinanciero rubro)
    {
        // Levels listed in ContraCuentasNormales are never flagged as contrary.
        if (RevisionContable.ContraCuentasNormales.Contains(nivel1)) return false;

        // A rubro on the other side from the account type (balance versus results) counts as
        // contrary.
        if (EsRubroDeBalance(rubro) != esBalance) return true;

        // For balance accounts only the side is compared, not the nature. For example, a type C
        // account with an ActivoCortoPlazo rubro gives 1 versus 0 and is flagged.
        if (esBalance)
            return LadoDeTipo(tipo) != LadoDeRubro(rubro);

        // For results accounts the per-level table decides first, falling back to the rubro's
        // nature. For example, level 402 under Ingresos expects a deudora account, so it is not
        // flagged even though its Signo is -1.
        var esperada = NaturalezaDeResultado(nivel1);
        // A financing level missing from the table, such as 705, is never flagged.
        if (rubro == RubroFinanciero.ResultadoFinanciamiento && esperada is null) return false;
        return deudora != (esperada ?? EsperadaDeudora(rubro));
    }

    /// <summary>Naturaleza deudora (true) de las cuentas de resultados según el primer nivel del agrupador.</summary>
    internal static bool? NaturalezaDeResultado(int? n) => n switch
    {
        >= 601 and <= 699 or 701 or 703 => true,   // deudoras
        702 or 704 => false,                       // acreedoras
        501 or 502 or 504 or 505 => true,
        503 => false,
        401 or 403 => false,                       // ingresos: acreedora
        402 => true,
        _ => null,
    };

    /// <summary>Lado del balance por tipo de cuenta: A y B activo (0), C y D pasivo (1), el resto capital (2).</summary>
    internal static int LadoDeTipo(char tipo) => tipo is 'A' or 'B' ? 0 : tipo is 'C' or 'D' ? 1 : 2;

    /// <summary>Lado del balance de un rubro: activo (0), pasivo (1), capital (2).</summary>
    internal static int LadoDeRubro(RubroFinanciero r) => r is RubroFinanciero.ActivoCortoPlazo or RubroFinanciero.ActivoLargoPlazo ? 0
        : r is RubroFinanciero.PasivoCortoPlazo or RubroFinanciero.PasivoLargoPlazo ? 1 : 2;

    // ---------- medición (un solo recorrido por rango) ----------

    /// <summary>Lo que mide un rango: balance al corte, resultados del periodo y acumulados del ejercicio.</summary>
    private Medida Medir(RangoMeses r, Contexto ctx)
    {
        // Fills three dictionaries keyed by account code: balance at the cutoff, results over the
        // range, and results from January to the cutoff. It also fills the two direct sums used
        // for the profit cross-check.
        var m = new Medida();

        // Balance: saldo al periodo del corte (en diciembre, la clave 13, que cubre lo reexpresado).
        var baseAnio = ctx.BasePorAnio[r.AnioHasta];
        // If the cutoff year has no base, both Balance and Acumulado stay empty.
        if (baseAnio is not null)
        {
            var cat = ctx.Catalogos[baseAnio];
            var d = ctx.Datos[(baseAnio, r.AnioHasta)];
            // For example, a cutoff in June reads period 6, and a cutoff in December reads 13.
            int claveFinal = r.MesHasta == 12 ? 13 : r.MesHasta;
            foreach (var mayor in cat.Mayores.Where(x => x.EsBalance))
            {
                // The mayor's own balance at the cutoff; a missing row counts as 0.
                decimal ini = d.Saldos.TryGetValue(mayor.Id, out var s) ? s.SaldoAlPeriodo(claveFinal) : 0;
                // A subaccount whose nature is opposite to the mayor's is subtracted.
                decimal subs = mayor.Subs.Sum(sub => (d.Saldos.TryGetValue(sub.Id, out var ss) ? ss.SaldoAlPeriodo(claveFinal) : 0)
                    * (sub.Deudora == mayor.Deudora ? 1 : -1));
                // Only mayors with subaccounts are checked. Desactualizadas is a set, so a code
                // found in both measures appears once.
                if (mayor.Subs.Count > 0 && Math.Abs(subs - ini) >= Tolerancia) ctx.Desactualizadas.Add(mayor.Codigo);
                // Zero balances are left out. Signo makes a contra-nature balance show up
                // negative.
                if (ini != 0) m.Balance[mayor.Codigo] = ini * mayor.Signo;
            }
            // The year-to-date sum is the only place where results mayors are checked against
            // their subaccounts.
            SumarResultados(m.Acumulado, ref m.DirectaAcumulado, cat, d, 1, r.MesHasta, ctx, verificarMayores: true);
        }

        // Resultados del rango, ejercicio por ejercicio con la contabilidad de cada uno.
        for (int a = r.AnioDesde; a <= r.AnioHasta; a++)
        {
            // For example, 2023-11..2024-02 takes months 11 to 12 of 2023 and months 1 to 2 of
            // 2024, each year from its own base. A year without a base is skipped.
            var baseAlias = ctx.BasePorAnio[a];
            if (baseAlias is null) continue;
            int desde = a == r.AnioDesde ? r.MesDesde : 1;
            int hasta = a == r.AnioHasta ? r.MesHasta : 12;
            // The same code accumulates across years in the same dictionary.
            SumarResultados(m.Periodo, ref m.DirectaPeriodo, ctx.Catalogos[baseAlias], ctx.Datos[(baseAlias, a)], desde, hasta, ctx, verificarMayores: false);
        }

        return m;
    }

    private static void SumarResultados(Dictionary<string, decimal> destino, ref decimal directa, CatalogoBase cat,
        DatosAnio d, int m1, int m2, Contexto ctx, bool verificarMayores)
    {
        foreach (var mayor in cat.Mayores.Where(x => !x.EsBalance))
        {
            // Net movement in the account's own nature, over months m1 to m2.
            decimal neto = Movimiento(d, mayor.Id, mayor.Deudora, m1, m2);
            // El movimiento de la cuenta de mayor se cruza contra la suma firmada de sus subcuentas.
            if (verificarMayores && mayor.Subs.Count > 0)
            {
                decimal subs = mayor.Subs.Sum(sub => Movimiento(d, sub.Id, sub.Deudora, m1, m2) * (sub.Deudora == mayor.Deudora ? 1 : -1));
                if (Math.Abs(subs - neto) >= Tolerancia) ctx.Desactualizadas.Add(mayor.Codigo);
            }
            // An account with zero net is left out of both the statement and the direct sum.
            if (neto == 0) continue;

            // Both branches add abonos minus cargos, whatever the account's nature.
            directa += mayor.Deudora ? -neto : neto;
            // GetValueOrDefault lets a second year's call add to the first year's figure.
            destino[mayor.Codigo] = destino.GetValueOrDefault(mayor.Codigo) + neto * mayor.Signo;
        }
    }

    private static decimal Movimiento(DatosAnio d, int idCuenta, bool deudora, int m1, int m2)
    {
        // Meses m1..m2; el 12 incluye el ajuste por reexpresión (clave 13).
        decimal Suma(IReadOnlyList<decimal>? v)
        {
            // An account with no cargos or abonos row contributes 0.
            if (v is null) return 0;
            decimal sum = 0;
            // Array indices run from m1-1 to m2-1, capped by the array length. For example, m1=3
            // and m2=5 sums indices 2, 3 and 4.
            for (int i = m1 - 1; i < m2 && i < v.Count; i++) sum += v[i];
            // Index 12 is added only when the range ends in December and the array has at least 13
            // entries.
            if (m2 == 12 && v.Count > 12) sum += v[12]; // clave 13
            return sum;
        }
        d.Cargos.TryGetValue(idCuenta, out var cargos);
        d.Abonos.TryGetValue(idCuenta, out var abonos);
        decimal c = Suma(cargos), ab = Suma(abonos);
        // The result is positive when the account moves toward its own nature.
        return deudora ? c - ab : ab - c;
    }

    // ---------- totales por rubro ----------

    private static TotalesMedida Totales(Medida m, Dictionary<string, Mayor> info)
    {
        var t = new TotalesMedida();
        foreach (var (codigo, valor) in m.Balance)
        {
            // Every code in a measure comes from a loaded catalog, so this lookup finds the merged
            // classification.
            var mayor = info[codigo];
            switch (mayor.Rubro)
            {
                case RubroFinanciero.ActivoCortoPlazo: t.ActivoCp += valor; break;
                case RubroFinanciero.ActivoLargoPlazo: t.ActivoLp += valor; break;
                case RubroFinanciero.PasivoCortoPlazo: t.PasivoCp += valor; break;
                case RubroFinanciero.PasivoLargoPlazo: t.PasivoLp += valor; break;
                case RubroFinanciero.Capital: t.Capital += valor; break;
                // Unclassified balance accounts are totaled by group. A null Grupo also falls
                // through to capital.
                default:
                    if (mayor.Grupo == Grupo.Activo) t.ScActivo += valor;
                    else if (mayor.Grupo == Grupo.Pasivo) t.ScPasivo += valor;
                    else t.ScCapital += valor;
                    break;
            }
            // Clientes y proveedores salen de los agrupadores SAT 105 y 201.
            switch (mayor.Nivel1)
            {
                // Clients and suppliers are matched on the exact level, 105 and 201.
                case 105: t.Clientes += valor; break;
                case 201: t.Proveedores += valor; break;
            }
            // Days of inventory use only level 115, while the acid test subtracts levels 115 to
            // 117.
            if (mayor.Nivel1 == 115) t.Inventario += valor;
            // Para la prueba ácida cuentan los agrupadores 115 a 117.
            if (mayor.Nivel1 is >= 115 and <= 117) t.InventarioCompleto += valor;
        }
        SumarTotales(t.Periodo, m.Periodo, info);
        SumarTotales(t.Acumulado, m.Acumulado, info);
        return t;
    }

    private static void SumarTotales(TotalesResultados t, Dictionary<string, decimal> valores, Dictionary<string, Mayor> info)
    {
        foreach (var (codigo, valor) in valores)
        {
            var mayor = info[codigo];
            switch (mayor.Rubro)
            {
                case RubroFinanciero.Ingresos: t.Ingresos += valor; break;
                case RubroFinanciero.Costos: t.Costos += valor; break;
                case RubroFinanciero.Gastos: t.Gastos += valor; break;
                case RubroFinanciero.ResultadoFinanciamiento: t.Financiamiento += valor; break;
                // Unclassified results figures are turned into abonos minus cargos so that
                // Utilidad can add them directly.
                default: t.SinClasificar += mayor.Deudora ? -valor : valor; break; // neto, con su signo
            }
        }
    }

    // ---------- razones ----------

    private static ValorRazon Dividir(decimal numerador, decimal denominador, string motivoDenominador, decimal factor = 1m)
    {
        // Zero and negative denominators both yield no value, with the given reason.
        if (denominador <= 0) return new ValorRazon(null, motivoDenominador);
        // Rounded to four places, away from zero, after the factor is applied. For example, 1 / 3
        // with factor 100 gives 33.3333.
        return new ValorRazon(Math.Round(numerador / denominador * factor, 4, MidpointRounding.AwayFromZero), null);
    }

    private static string MotivoCapital(decimal capital) => capital < 0 ? "capital contable negativo" : "capital contable en cero";

    private static List<RazonFinanciera> Razones(TotalesMedida a, int dias, TotalesMedida? c, int? diasComp)
    {
        var lista = new List<RazonFinanciera>();
        void Agregar(string clave, string nombre, string unidad, string formula, Func<TotalesMedida, int, ValorRazon> calcular)
        {
            // The comparative column uses its own day count, or the current one if that is
            // missing.
            lista.Add(new RazonFinanciera(clave, nombre, unidad, formula, calcular(a, dias), c is null ? null : calcular(c, diasComp ?? dias)));
        }

        Agregar("razon_circulante", "Razón de circulante", "veces", "activo a corto plazo / pasivo a corto plazo",
            (t, _) => Dividir(t.ActivoCp, t.PasivoCp, "pasivo a corto plazo en cero"));
        Agregar("prueba_acida", "Prueba ácida", "veces", "(activo a corto plazo - inventarios 115 a 117) / pasivo a corto plazo",
            (t, _) => Dividir(t.ActivoCp - t.InventarioCompleto, t.PasivoCp, "pasivo a corto plazo en cero"));
        Agregar("pasivo_activo", "Pasivo entre activo", "veces", "pasivo total / activo total",
            (t, _) => Dividir(t.Pasivo, t.Activo, "activo total en cero o negativo"));
        // CapitalContable already includes the year-to-date profit.
        Agregar("pasivo_capital", "Pasivo entre capital", "veces", "pasivo total / capital contable",
            (t, _) => Dividir(t.Pasivo, t.CapitalContable, MotivoCapital(t.CapitalContable)));
        Agregar("margen_bruto", "Margen bruto", "porcentaje", "(ingresos - costos) / ingresos del periodo",
            (t, _) => Dividir(t.Periodo.UtilidadBruta, t.Periodo.Ingresos, "sin ingresos en el periodo", 100m));
        Agregar("margen_operacion", "Margen de operación", "porcentaje", "(ingresos - costos - gastos) / ingresos del periodo",
            (t, _) => Dividir(t.Periodo.UtilidadOperacion, t.Periodo.Ingresos, "sin ingresos en el periodo", 100m));
        Agregar("margen_neto", "Margen neto", "porcentaje", "utilidad del periodo / ingresos del periodo",
            (t, _) => Dividir(t.Periodo.Utilidad, t.Periodo.Ingresos, "sin ingresos en el periodo", 100m));
        Agregar("roa", "Rendimiento sobre activo", "porcentaje", "utilidad del periodo / activo total al corte",
            (t, _) => Dividir(t.Periodo.Utilidad, t.Activo, "activo total en cero o negativo", 100m));
        Agregar("roe", "Rendimiento sobre capital", "porcentaje", "utilidad del periodo / capital contable al corte",
            (t, _) => Dividir(t.Periodo.Utilidad, t.CapitalContable, MotivoCapital(t.CapitalContable), 100m));
        // For example, clients of 50,000, revenue of 200,000 and a 90-day range give 50,000 × 90 /
        // 200,000 = 22.5 days.
        Agregar("dias_cartera", "Días de cartera", "dias", "clientes (105) / ingresos del periodo x días del periodo",
            (t, d) => Dividir(t.Clientes * d, t.Periodo.Ingresos, "sin ingresos en el periodo"));
        Agregar("dias_proveedores", "Días de proveedores", "dias", "proveedores (201) / costos del periodo x días del periodo",
            (t, d) => Dividir(t.Proveedores * d, t.Periodo.Costos, "sin costos en el periodo"));
        Agregar("dias_inventario", "Días de inventario", "dias", "inventarios (115) / costos del periodo x días del periodo",
            (t, d) => Dividir(t.Inventario * d, t.Periodo.Costos, "sin costos en el periodo"));
        return lista;
    }

    // ---------- armado de los estados ----------

    private static Cifra Par(decimal actual, decimal? comp) => new(actual, comp);

    private static string TituloRubro(RubroFinanciero r) => r switch
    {
        RubroFinanciero.ActivoCortoPlazo => "Activo a corto plazo",
        RubroFinanciero.ActivoLargoPlazo => "Activo a largo plazo",
        RubroFinanciero.PasivoCortoPlazo => "Pasivo a corto plazo",
        RubroFinanciero.PasivoLargoPlazo => "Pasivo a largo plazo",
        RubroFinanciero.Capital => "Capital contable",
        RubroFinanciero.Ingresos => "Ingresos",
        RubroFinanciero.Costos => "Costos",
        RubroFinanciero.Gastos => "Gastos",
        RubroFinanciero.ResultadoFinanciamiento => "Resultado integral de financiamiento y otros",
        _ => "Sin clasificar",
    };

    /// <summary>
    /// Takes the union of codes from both sides, filters them by the merged classification, and
    /// orders them by ordinal code. A code missing on one side shows 0 there.
    /// </summary>
    private static List<RenglonFinanciero> Renglones(RubroFinanciero rubro,
        Dictionary<string, decimal> actual, Dictionary<string, decimal>? comp, Dictionary<string, Mayor> info, bool conComparativo)
    {
        var codigos = actual.Keys.Concat(comp?.Keys ?? Enumerable.Empty<string>()).Distinct()
            .Where(c => info[c].Rubro == rubro).OrderBy(c => c, StringComparer.Ordinal);
        return codigos.Select(c =>
        {
            var m = info[c];
            // comp is only dereferenced when conComparativo is set, and both callers set it only
            // when comp is non-null.
            var cifra = Par(actual.GetValueOrDefault(c), conComparativo ? comp!.GetValueOrDefault(c) : null);
            // El cuadre no es un código de mayor: va sin código.
            return new RenglonFinanciero(c == "_CUADRE" ? "" : CruceContable.FormatearCodigo(c, m.Mascarilla), m.Nombre,
                m.Agrupador, rubro, m.Tipo.ToString(), cifra,
                m.Signo < 0 && rubro != RubroFinanciero.SinClasificar, m.NaturalezaContraria, false)
            { CodigoCrudo = c };
        }).ToList();
    }

    /// <summary>
    /// Without a comparative, the comparative subtotal is null rather than 0.
    /// </summary>
    private static Cifra Sumar(IEnumerable<RenglonFinanciero> filas, bool conComparativo)
    {
        var lista = filas.ToList();
        decimal? Suma(Func<RenglonFinanciero, decimal> f) => conComparativo ? lista.Sum(f) : null;
        return Par(lista.Sum(f => f.Importe.Actual), Suma(f => f.Importe.Comparativo ?? 0));
    }

    /// <summary>Balance: se agrupa por el rubro que da el agrupador SAT, con subtotales y grupos totales.</summary>
    private static BalanceGeneral ArmarBalance(Medida actual, Medida? comp, TotalesMedida ta, TotalesMedida? tc, Dictionary<string, Mayor> info)
    {
        bool conComparativo = comp is not null;
        var secciones = new List<SeccionFinanciera>();
        // The sections always come out in this order.
        foreach (var rubro in new[] { RubroFinanciero.ActivoCortoPlazo, RubroFinanciero.ActivoLargoPlazo,
            RubroFinanciero.PasivoCortoPlazo, RubroFinanciero.PasivoLargoPlazo, RubroFinanciero.Capital,
            RubroFinanciero.SinClasificar })
        {
            var filas = Renglones(rubro, actual.Balance, comp?.Balance, info, conComparativo);
            // The Capital section gets an extra row with the year-to-date profit, so its subtotal
            // equals capital accounts plus profit. The row is flagged by its last argument and has
            // no CodigoCrudo.
            if (rubro == RubroFinanciero.Capital)
                filas.Add(new RenglonFinanciero("", TituloUtilidadAcumulada, null, rubro, "",
                    Par(ta.Acumulado.Utilidad, tc?.Acumulado.Utilidad), false, false, true));
            // Only an empty Sin clasificar section is dropped. Other sections appear even with no
            // rows, and Capital always has at least the profit row.
            if (filas.Count == 0 && rubro == RubroFinanciero.SinClasificar) continue;
            // Unclassified activo rows add and pasivo or capital rows subtract. For example, 100
            // in activo and 40 in pasivo give a subtotal of 60.
            decimal Lado(Func<RenglonFinanciero, decimal> valor) => filas.Sum(f => (info[f.CodigoCrudo].Grupo == Grupo.Activo ? 1 : -1) * valor(f));
            var subtotal = rubro == RubroFinanciero.SinClasificar
                ? Par(Lado(f => f.Importe.Actual), conComparativo ? Lado(f => f.Importe.Comparativo ?? 0) : null)
                : Sumar(filas, conComparativo);
            secciones.Add(new SeccionFinanciera(rubro, TituloRubro(rubro), filas, subtotal));
        }

        // These totals come from TotalesMedida, so they use the merged classification rather than
        // the section rows.
        var totales = new List<TotalFinanciero>
        {
            T("activo_corto_plazo", "Activo a corto plazo", ta.ActivoCp, tc?.ActivoCp),
            T("activo_largo_plazo", "Activo a largo plazo", ta.ActivoLp, tc?.ActivoLp),
            T("activo", "Activo total", ta.Activo, tc?.Activo),
            T("pasivo_corto_plazo", "Pasivo a corto plazo", ta.PasivoCp, tc?.PasivoCp),
            T("pasivo_largo_plazo", "Pasivo a largo plazo", ta.PasivoLp, tc?.PasivoLp),
            T("pasivo", "Pasivo total", ta.Pasivo, tc?.Pasivo),
            T("utilidad_ejercicio", TituloUtilidadAcumulada, ta.Acumulado.Utilidad, tc?.Acumulado.Utilidad),
            T("capital_contable", "Capital contable", ta.CapitalContable, tc?.CapitalContable),
            T("pasivo_mas_capital", "Pasivo más capital", ta.PasivoMasCapital, tc?.PasivoMasCapital),
        };
        return new BalanceGeneral(secciones, totales);

        TotalFinanciero T(string clave, string titulo, decimal ct, decimal? db) => new(clave, titulo, Par(ct, db));
    }

    public const string TituloUtilidadPeriodo = "Utilidad (pérdida) del periodo";
    public const string TituloUtilidadAcumulada = "Utilidad (pérdida) acumulada del ejercicio";

    /// <summary>Estado de resultados de un rango, con el comparativo si lo hay.</summary>
    private static EstadoDeResultados ArmarResultados(Dictionary<string, decimal> actual, Dictionary<string, decimal>? comp,
        TotalesResultados ta, TotalesResultados? tc, Dictionary<string, Mayor> info, string tituloUtilidad)
    {
        bool conComparativo = comp is not null;
        var secciones = new List<SeccionFinanciera>();
        foreach (var rubro in new[] { RubroFinanciero.Ingresos, RubroFinanciero.Costos, RubroFinanciero.Gastos,
            RubroFinanciero.ResultadoFinanciamiento, RubroFinanciero.SinClasificar })
        {
            var filas = Renglones(rubro, actual, comp, info, conComparativo);
            if (filas.Count == 0 && rubro == RubroFinanciero.SinClasificar) continue;
            // Deudora rows are negated, so the subtotal is abonos minus cargos, matching
            // SumarTotales.
            decimal Lado(Func<RenglonFinanciero, decimal> valor) => filas.Sum(f => (info[f.CodigoCrudo].Deudora ? -1 : 1) * valor(f));
            var subtotal = rubro == RubroFinanciero.SinClasificar
                ? Par(Lado(f => f.Importe.Actual), conComparativo ? Lado(f => f.Importe.Comparativo ?? 0) : null)
                : Sumar(filas, conComparativo);
            secciones.Add(new SeccionFinanciera(rubro, TituloRubro(rubro), filas, subtotal));
        }

        var totales = new List<TotalFinanciero>
        {
            T("ingresos", "Ingresos", ta.Ingresos, tc?.Ingresos),
            T("costos", "Costos", ta.Costos, tc?.Costos),
            T("utilidad_bruta", "Utilidad bruta", ta.UtilidadBruta, tc?.UtilidadBruta),
            T("gastos", "Gastos", ta.Gastos, tc?.Gastos),
            T("utilidad_operacion", "Utilidad de operación", ta.UtilidadOperacion, tc?.UtilidadOperacion),
            T("resultado_financiamiento", "Resultado integral de financiamiento y otros (neto)", ta.Financiamiento, tc?.Financiamiento),
            T("sin_clasificar", "Sin clasificar (efecto neto)", ta.SinClasificar, tc?.SinClasificar),
            T("utilidad", tituloUtilidad, ta.Utilidad, tc?.Utilidad),
        };
        return new EstadoDeResultados(secciones, totales);

        TotalFinanciero T(string clave, string titulo, decimal ct, decimal? db) => new(clave, titulo, Par(ct, db));
    }

    // ---------- tipos ----------

    private sealed class Mayor
    {
        public int Id;
        public string Codigo = "";
        public string Nombre = "";
        public char Tipo; // 'A'..'H'
        /// <summary>
        /// G and H are the results types.
        /// </summary>
        public bool EsBalance => Tipo is >= 'A' and <= 'F';
        public string? Agrupador;
        /// <summary>Mascarilla del catálogo con la que se formatea el código.</summary>
        public string? Mascarilla;
        /// <summary>
        /// Set only by Clasificar.
        /// </summary>
        public int Signo = 1;          // +1 si la naturaleza es la esperada; -1 si va contra naturaleza
        public int? Nivel1;            // primer segmento del agrupador SAT (101, 401...)
        public RubroFinanciero Rubro;  // el que manda: el del agrupador, no el del tipo de cuenta
        public Grupo? Grupo;
        /// <summary>
        /// True for types A, C, E and G.
        /// </summary>
        public bool Deudora;
        /// <summary>
        /// Stays false for unclassified accounts.
        /// </summary>
        public bool NaturalezaContraria;
        /// <summary>
        /// Posting subaccounts whose nearest mayor ancestor is this account, each with its own
        /// nature.
        /// </summary>
        public List<(int Id, bool Deudora)> Subs = new();
    }

    private sealed class CatalogoBase
    {
        public required string Alias { get; init; }
        public required List<Mayor> Mayores { get; init; }
    }

    /// <summary>
    /// One base's data for one fiscal year, keyed by account id. Movement arrays are indexed by
    /// month minus one, with index 12 holding key 13.
    /// </summary>
    private sealed class DatosAnio
    {
        public Dictionary<int, SaldoAlCorteContable> Saldos { get; } = new();
        public Dictionary<int, IReadOnlyList<decimal>> Cargos { get; } = new();
        public Dictionary<int, IReadOnlyList<decimal>> Abonos { get; } = new();

        /// <summary>Tiene saldos propios (los arrastrados no cuentan) o movimientos.</summary>
        public bool TieneSaldosPropios => Saldos.Values.Any(s => !s.Arrastrado) || Cargos.Count > 0 || Abonos.Count > 0;
        /// <summary>
        /// Unlike TieneSaldosPropios, carried-over balances count here.
        /// </summary>
        public bool TieneAlgo => Saldos.Count > 0 || Cargos.Count > 0 || Abonos.Count > 0;
    }

    private sealed class Medida
    {
        public decimal DirectaPeriodo;   // suma firmada de cuentas de resultados en el periodo
        /// <summary>
        /// Same as DirectaPeriodo, over January through the cutoff month of the cutoff year.
        /// </summary>
        public decimal DirectaAcumulado;
        /// <summary>
        /// Balance figures are keyed by account code and already carry Signo.
        /// </summary>
        public Dictionary<string, decimal> Balance { get; } = new();
        public Dictionary<string, decimal> Periodo { get; } = new();
        public Dictionary<string, decimal> Acumulado { get; } = new();
    }

    /// <summary>Todo lo que el cálculo va llenando.</summary>
    private sealed class Contexto
    {
        public required IReadOnlyList<BaseContableRevisada> Vigentes { get; init; }
        /// <summary>Alias de la contabilidad usada por ejercicio (null = ningún candidato tenía nada ese año).</summary>
        public Dictionary<int, string?> BasePorAnio { get; } = new();
        /// <summary>
        /// Filled for every vigente base and every needed year.
        /// </summary>
        public Dictionary<(string Alias, int Anio), DatosAnio> Datos { get; } = new();
        public Dictionary<string, CatalogoBase> Catalogos { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Merged classification by account code; the catalog loaded first wins.
        /// </summary>
        public Dictionary<string, Mayor> Info { get; } = new();
        /// <summary>
        /// Codes of mayors whose subaccounts do not add up to their own figure.
        /// </summary>
        public HashSet<string> Desactualizadas { get; } = new();
        public SortedSet<string> ClasificadasDistinto { get; } = new(StringComparer.Ordinal);
    }

    private enum Grupo { Activo, Pasivo, Capital }

    private sealed class TotalesMedida
    {
        /// <summary>
        /// The Sc fields hold unclassified balance accounts, grouped by account type.
        /// </summary>
        public decimal ActivoCp, ActivoLp, ScActivo;
        public decimal PasivoCp, PasivoLp, ScPasivo;
        public decimal Capital, ScCapital;
        public decimal Clientes, Proveedores, Inventario, InventarioCompleto;
        public TotalesResultados Periodo { get; } = new();
        public TotalesResultados Acumulado { get; } = new();

        public decimal Activo => ActivoCp + ActivoLp + ScActivo;
        public decimal Pasivo => PasivoCp + PasivoLp + ScPasivo;
        /// <summary>
        /// Capital contable includes the year-to-date profit as well as the capital and
        /// unclassified capital accounts.
        /// </summary>
        public decimal CapitalContable => Capital + ScCapital + Acumulado.Utilidad;
        public decimal PasivoMasCapital => Pasivo + CapitalContable;
    }

    private sealed class TotalesResultados
    {
        public decimal Ingresos, Costos, Gastos, Financiamiento, SinClasificar;
        public decimal UtilidadBruta => Ingresos - Costos;
        public decimal UtilidadOperacion => UtilidadBruta - Gastos;
        /// <summary>
        /// Financing is subtracted because it is carried with debit sign as expected. SinClasificar
        /// is already abonos minus cargos, so it is added.
        /// </summary>
        public decimal Utilidad => UtilidadOperacion - Financiamiento + SinClasificar;
    }
}
