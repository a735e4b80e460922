/*
 * Builds a prioritized list of accounting findings for one company from its CONTPAQi data, and
 * caches it per user, company, month range and base. RevisarAsync first asks EstadosFinancieros
 * for the statements, which choose the base and later supply the capital total; without figures it
 * returns their notice as is. Otherwise CalcularAsync builds a map of accounts with inherited
 * grouping codes and reads the cut-year balances once. It then runs each criterion in turn into
 * one shared list and passes the ids of the accounts it flagged to SaldosSinCuadrarAsync before
 * the late-accounting check. Ordenar sorts the list and per-criterion counts are added before the
 * result is cached.
 */
using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// El veredicto de la revisión contable de una empresa: una lista priorizada de lo que no cuadra
/// en su contabilidad — saldos al revés, cuentas mal configuradas, la cuenta de cuadre con
/// movimientos o saldos que no cuadran con sus pólizas — ante la que un revisor decide a quién
/// pregunta y por qué.
///
/// Todo sale del propio CONTPAQi: el catálogo, los agrupadores del SAT de cada cuenta, los saldos
/// y los movimientos.
///
/// No escribe en la contabilidad del cliente.
/// </summary>
public sealed partial class RevisionContable
{
    /// <summary>
    /// _db is read only for the CFDI counts in ContabilidadAtrasadaAsync; everything taken from the
    /// client's accounting comes through _lector.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly EstadosFinancieros _estados;
    private readonly IMemoryCache _cache;
    private readonly ILogger<RevisionContable> _logger;

    public RevisionContable(
        AppDbContext db,
        ILectorContabilidad lector,
        EstadosFinancieros estados,
        IMemoryCache cache,
        ILogger<RevisionContable> logger)
    {
        _db = db;
        _lector = lector;
        _estados = estados;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Calcular la revisión toca la contabilidad de CONTPAQi, y abrir la pestaña la calcula
    /// una sola vez por usuario, empresa, rango y base.
    /// </summary>
    public static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Half a cent: an amount whose absolute value is under 0.005 counts as zero, since it would
    /// print as 0.00 in the N2 text.
    /// </summary>
    private const decimal MedioCentavo = 0.005m;

    /// <summary>
    /// Allowed gap between balance-table totals and summed movements in SaldosSinCuadrarAsync: a
    /// gap of 0.01 passes, 0.02 is reported.
    /// </summary>
    private const decimal Tolerancia = 0.01m;

    /// <summary>
    /// Only CFDI whose TipoComprobante is one of these four codes count toward late-accounting
    /// months; this filter runs in memory after the database query.
    /// </summary>
    private static readonly string[] TiposCfdi = ["I", "E", "P", "N"];

    /// <summary>
    /// Agrupadores cuya naturaleza es contraria a la de su rubro por definición.
    /// </summary>
    public static readonly IReadOnlySet<int> ContraCuentasNormales = new HashSet<int> { 171, 172, 183, 402, 503 };

    /// <summary>
    /// Efectivo, bancos e inventario: ahí un saldo contrario por subcuenta es grave.
    /// </summary>
    private static readonly IReadOnlySet<int> NivelesGraves = new HashSet<int> { 101, 102, 115 };

    /// <summary>
    /// The order of this array sets the second sort key in Ordenar and the order of Criterios in
    /// the result. Every criterion id used in a finding must appear here, or the dictionary lookup
    /// in Ordenar throws.
    /// </summary>
    private static readonly (string id, string nombre, string gravedad)[] Catalogo =
    [
        ("saldo_contrario", "Saldo contrario a la naturaleza, por subcuenta afectable", "Grave en efectivo e inventario por subcuenta y en clientes y proveedores por cuenta de mayor; a revisar en las demás"),
        ("cuenta_cuadre", "Cuenta de cuadre con movimientos en el ejercicio", "Grave"),
        ("capital_negativo", "Capital contable negativo", "Grave"),
        ("resultado_sin_traspasar", "Resultado del ejercicio anterior (305) sin traspasar", "A revisar"),
        ("depreciacion_mayor", "Depreciación acumulada mayor que el activo fijo", "A revisar"),
        ("sin_agrupador", "Cuenta con saldo sin código agrupador", "A revisar"),
        ("naturaleza_contra_agrupador", "Naturaleza de la cuenta contraria a la de su agrupador", "A revisar"),
        ("saldos_sin_cuadrar", "Saldos de CONTPAQi que no cuadran con sus movimientos", "A revisar"),
        ("contabilidad_atrasada", "Meses con CFDI y sin pólizas (contabilidad atrasada)", "A revisar")
    ];

    /// <summary>
    /// La clave del caché de una revisión contable.
    /// </summary>
    public static string ClaveCache(int usuarioId, int empresaId, RangoMeses rango, string? @base)
        => $"revision-contable:{usuarioId}:{empresaId}:{rango}:{@base?.Trim().ToLowerInvariant() ?? "-"}";

    /// <summary>
    /// sinCache skips the cache read and is also passed on to the statements request, but a fresh
    /// successful result is still stored under the same key. Cancellation propagates to the caller;
    /// any other failure in the calculation is logged and returned as an ErrorLectura result that
    /// is not cached.
    /// </summary>
    public async Task<ResultadoRevisionContable> RevisarAsync(
        Empresa empresa,
        int usuarioId,
        RangoMeses rango,
        string? @base,
        CancellationToken ct,
        bool sinCache = false)
    {
        var clave = ClaveCache(usuarioId, empresa.Id, rango, @base);
        // An entry that is present but null is treated as a miss and recalculated.
        if (!sinCache && _cache.TryGetValue(clave, out ResultadoRevisionContable? enCache) && enCache is not null)
        {
            return enCache;
        }

        // The statements run with no comparison; besides choosing the base they provide the
        // warnings copied into every result and the capital total read by criterion 6.
        var estados = await _estados.GenerarAsync(
            empresa,
            usuarioId,
            new SolicitudEstadosFinancieros(rango, ModoComparativo.Ninguno, null, @base, sinCache),
            ct);

        // A status of Ok without figures is reported as SinBasesVigentes, so an Ok result always
        // comes with findings and criteria; this early result is not cached.
        if (!estados.TieneCifras || estados.BaseUsada is null)
        {
            // Sin base elegible o sin contabilidad que leer, la revisión refleja lo mismo que
            // los estados financieros: un aviso accionable, nunca un error.
            return new ResultadoRevisionContable
            {
                Estado = estados.Estado == EstadoEstadosFinancieros.Ok
                    ? EstadoEstadosFinancieros.SinBasesVigentes
                    : estados.Estado,
                Mensaje = estados.Mensaje ?? "No hay contabilidad que revisar.",
                Rango = rango,
                Avisos = estados.Avisos,
                BasesParaElegir = estados.BasesParaElegir
            };
        }

        try
        {
            var hallazgos = await CalcularAsync(empresa, rango, estados, ct);

            var lista = Ordenar(hallazgos);

            // One row per catalog criterion, including those with no findings: two saldo_contrario
            // findings give that row a count of 2 and every other row 0.
            var totales = Catalogo
                .Select(c => new CriterioRevisado(c.id, c.nombre, c.gravedad,
                    lista.Count(h => h.Criterio == c.id)))
                .ToList();

            var resultado = new ResultadoRevisionContable
            {
                Estado = EstadoEstadosFinancieros.Ok,
                Rango = rango,
                BaseUsada = estados.BaseUsada,
                Avisos = estados.Avisos,
                Hallazgos = lista,
                Criterios = totales
            };

            // Only a complete result is cached, for VigenciaCache.
            _cache.Set(clave, resultado, VigenciaCache);
            return resultado;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter lets cancellation escape; the failed result keeps the base and
            // warnings but carries no findings or criteria.
            _logger.LogWarning(ex, "No se pudo revisar la contabilidad de la empresa {EmpresaId}", empresa.Id);
            return new ResultadoRevisionContable
            {
                Estado = EstadoEstadosFinancieros.ErrorLectura,
                Mensaje = "No se pudo leer la contabilidad de la empresa. Revisa su base de CONTPAQi y el permiso de lectura.",
                Rango = rango,
                BaseUsada = estados.BaseUsada,
                Avisos = estados.Avisos
            };
        }
    }

    /// <summary>
    /// Los graves arriba, agrupados por su criterio y, dentro de cada criterio, por cuenta,
    /// periodo e importe.
    /// </summary>
    private static List<HallazgoContable> Ordenar(List<HallazgoContable> lista)
    {
        // Criterio en posición del catálogo: el orden de cada criterio no depende de en qué
        // orden se añadieran en el cálculo.
        var orden = Catalogo.Select((c, i) => (c.id, i)).ToDictionary(x => x.id, x => x.i);

        // Gravedad sorts by its enum order. A missing account code or period sorts as an empty
        // string, ahead of any code, and a missing amount sorts as zero.
        return lista
            .OrderBy(h => h.Gravedad)
            .ThenBy(h => orden[h.Criterio])
            .ThenBy(h => h.CuentaCodigo ?? "", StringComparer.Ordinal)
            .ThenBy(h => h.Periodo ?? "", StringComparer.Ordinal)
            .ThenBy(h => h.Importe ?? 0m)
            .ToList();
    }

    // ---------------------------------------------------------------
    //  Cálculo
    // ---------------------------------------------------------------

    private async Task<List<HallazgoContable>> CalcularAsync(
        Empresa empresa, RangoMeses rango, ResultadoEstadosFinancieros estados, CancellationToken ct)
    {
        // BaseUsada was checked for null in RevisarAsync before this method is called.
        var alias = estados.BaseUsada!;
        // Los criterios de saldos se ven al corte del último mes del rango.
        var anio = rango.AnioHasta;
        // When the range ends in December the balances are read at period 13 rather than 12; any
        // other month uses its own number.
        var periodo = rango.MesHasta == 12 ? 13 : rango.MesHasta; // 1..12 o Dic (13)
        // Year and month of the last month as four and two digits, used only in the text of the
        // findings.
        var corte = $"{anio:D4}-{rango.MesHasta:D2}";

        var hallazgos = new List<HallazgoContable>();

        // ----- Catálogo con agrupador heredado y saldos al corte -----
        var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, alias, ct);
        // Index by id for walking parent links; a repeated id in the catalog makes ToDictionary
        // throw.
        var indice = catalogo.Cuentas.ToDictionary(c => c.IdCuenta);

        var cuentas = new Dictionary<int, Cta>();
        foreach (var c in catalogo.Cuentas)
        {
            // Tipo is reduced to its first character uppercased, or a space when empty; a space
            // falls outside A to H and keeps the account out of activas.
            var tipo = string.IsNullOrEmpty(c.Tipo) ? ' ' : char.ToUpperInvariant(c.Tipo.Trim()[0]);

            // El agrupador puede venir heredado de la cuenta superior.
            string? agrupador = null;
            var actual = c;
            // Climbs at most 30 parents and stops at the first non-blank code or at a parent that
            // is not in the catalog. A cycle in the parent links therefore ends after 30 steps,
            // and an account with no code anywhere up the chain keeps a null agrupador.
            for (var saltos = 0; saltos < 30; saltos++)
            {
                if (!string.IsNullOrWhiteSpace(actual.CodigoAgrupador))
                {
                    agrupador = actual.CodigoAgrupador!.Trim();
                    break;
                }
                if (actual.IdCuentaSuperior is not { } superior || !indice.TryGetValue(superior, out var sup))
                {
                    break;
                }
                actual = sup;
            }

            // Nivel1 is derived from the inherited code, not only the account's own, and every
            // later criterion filters on it.
            cuentas[c.IdCuenta] = new Cta
            {
                Id = c.IdCuenta,
                Codigo = c.Codigo.Trim(),
                Nombre = c.Nombre.Trim(),
                Tipo = tipo,
                Agrupador = agrupador,
                Nivel1 = EstadosFinancieros.Nivel1De(agrupador),
                Afectable = c.Afectable,
                CtaMayor = c.CtaMayor,
                Superior = c.IdCuentaSuperior
            };
        }

        // Read once for the cut year and shared by criteria 1 to 5 through the saldos dictionary
        // and SaldoCorte.
        var saldosCorte = await _lector.SaldosAlCorteAsync(alias, null, anio, [anio], ct);
        var saldos = saldosCorte.Saldos.ToDictionary(s => s.IdCuenta);

        // Las cuentas afectables, sin la de cuadre; de las de resultados se saltan las que solo
        // traen saldo arrastrado.
        var activas = cuentas.Values
            .Where(c => c.Afectable && !c.EsCuadre && c.Tipo is >= 'A' and <= 'H'
                        && (c.EsBalance || !saldos.TryGetValue(c.Id, out var s3) || !s3.Arrastrado))
            .OrderBy(c => c.Codigo, StringComparer.Ordinal)
            .ToList();

        // An account with no balance row counts as zero at the cut.
        decimal SaldoCorte(Cta c) => saldos.TryGetValue(c.Id, out var s2) ? s2.SaldoAlPeriodo(periodo) : 0m;

        string CodigoFormateado(Cta c) => CruceContable.FormatearCodigo(c.Codigo, catalogo.Mascarilla);

        // Ids flagged by criteria 1, 3, 4 and the per-subaccount part of 2; only these accounts
        // are checked in step 8. The major-account totals, depreciation, capital and cuadre
        // findings do not add to it.
        var conHallazgo = new HashSet<int>();

        // ----- 1. Resultado del ejercicio anterior sin traspasar -----
        var en305 = new HashSet<int>();
        foreach (var c in activas.Where(c => c.Nivel1 == 305))
        {
            if (!saldos.TryGetValue(c.Id, out var s))
            {
                continue;
            }

            // La cuenta abrió el ejercicio con saldo y al corte conserva el mismo.
            var inicio = s.SaldoInicialDelAnio;
            var final = s.SaldoAlPeriodo(periodo);
            // Skips accounts that opened the year at zero and accounts whose cut balance moved by
            // half a cent or more. Opening 1,000.00 with 1,000.00 at the cut is flagged; opening
            // 1,000.00 with 999.99 at the cut is not, because the 0.01 difference is at least
            // 0.005.
            if (Math.Abs(inicio) < MedioCentavo || Math.Abs(final - inicio) >= MedioCentavo)
            {
                continue;
            }

            // Recording the id here keeps step 2 from reporting the same balance again as
            // contrary.
            en305.Add(c.Id);
            conHallazgo.Add(c.Id);

            // The sign is flipped for debit-nature accounts, so a negative value reads as a loss:
            // a debit-nature account at 500 gives -500 and the text "deudor (pérdida)"; a
            // credit-nature one at 500 gives 500 and "acreedor (utilidad)".
            var signado = c.Deudora ? -final : final;
            var efecto = signado < 0 ? "deudor (pérdida)" : "acreedor (utilidad)";
            hallazgos.Add(new HallazgoContable(
                "resultado_sin_traspasar",
                GravedadHallazgo.ARevisar,
                alias,
                CodigoFormateado(c),
                c.Nombre,
                signado,
                $"La cuenta conserva al corte {corte} el saldo {efecto} de " +
                $"{Fmt(Math.Abs(final))} con el que abrió el ejercicio {anio}: el resultado del ejercicio " +
                $"anterior no se ha traspasado a resultados de ejercicios anteriores. Es habitual que ese " +
                $"traspaso se haga hasta después de la asamblea; confirma si ya está aprobada.",
                null));
        }

        // ----- 2. Saldos contrarios a su naturaleza, por subcuenta -----
        // En resultados la naturaleza esperada puede venir del agrupador.
        foreach (var c in activas.Where(c => !en305.Contains(c.Id) && c.Nivel1 is not (304 or 305)))
        {
            // Balance accounts keep the nature of their Tipo; result accounts take the nature that
            // NaturalezaDeResultado expects for their code, and fall back to their own only when
            // it returns null.
            var deudora = c.EsBalance ? c.Deudora : NaturalezaDeResultado(c.Nivel1) ?? c.Deudora;
            // The cut balance is read from the side of the expected nature, so a negative value
            // means contrary. An account configured as credit, expected debit, with a balance of
            // 200 gives -200, which is below -0.005 and is reported.
            var valor = SaldoCorte(c) * (deudora == c.Deudora ? 1m : -1m);
            if (valor >= -MedioCentavo)
            {
                continue;
            }

            conHallazgo.Add(c.Id);
            // Grave only when the code is one of NivelesGraves; any other code, or no code, is A
            // revisar.
            var grave = c.Nivel1 is { } n && NivelesGraves.Contains(n);
            hallazgos.Add(new HallazgoContable(
                "saldo_contrario",
                grave ? GravedadHallazgo.Grave : GravedadHallazgo.ARevisar,
                alias,
                CodigoFormateado(c),
                c.Nombre,
                valor,
                $"La cuenta, de naturaleza {(deudora ? "deudora" : "acreedora")}, tiene al corte {corte} un saldo " +
                $"{(deudora ? "acreedor" : "deudor")} de {Fmt(Math.Abs(valor))}. Suele deberse a movimientos sin " +
                $"registrar, a pólizas mal capturadas o a una cuenta mal elegida.",
                null));
        }

        // En clientes (105) y proveedores (201) lo que importa es el total de la cuenta de mayor:
        // se suman sus subcuentas, cada una con el signo de la naturaleza del mayor.
        var porMayor = new Dictionary<int, decimal>();
        // Subaccounts of 105 and 201 were already judged one by one above; here they are also
        // rolled up into their major account.
        foreach (var c in activas.Where(c => c.Nivel1 is 105 or 201 && c.EsBalance))
        {
            var mayor = c;
            // Climbs parents, at most 30, until it reaches an account whose CtaMayor is 1.
            for (var saltos = 0; saltos < 30 && mayor.CtaMayor != 1; saltos++)
            {
                if (mayor.Superior is not { } superior || !cuentas.TryGetValue(superior, out var sup))
                {
                    break;
                }
                mayor = sup;
            }

            // A chain that never reaches a CtaMayor 1 account, or that reaches one with a
            // different code, adds nothing to any total.
            if (mayor.CtaMayor != 1 || mayor.Nivel1 is not (105 or 201))
            {
                continue;
            }

            // Each subaccount counts with the sign of the major's nature: for a debit major,
            // subaccounts of 300 (debit) and 100 (credit) give 300 - 100 = 200.
            porMayor[mayor.Id] = porMayor.GetValueOrDefault(mayor.Id)
                                 + SaldoCorte(c) * (c.Deudora == mayor.Deudora ? 1m : -1m);
        }

        // Only a total below -0.005 is reported, and always as Grave; the sort by major code is
        // re-sorted later by Ordenar.
        foreach (var (id, saldo) in porMayor.OrderBy(kv => cuentas[kv.Key].Codigo, StringComparer.Ordinal))
        {
            if (saldo >= -MedioCentavo)
            {
                continue;
            }

            var m = cuentas[id];
            hallazgos.Add(new HallazgoContable(
                "saldo_contrario",
                GravedadHallazgo.Grave,
                alias,
                CodigoFormateado(m),
                m.Nombre,
                saldo,
                $"La cuenta de mayor, de naturaleza {(m.Deudora ? "deudora" : "acreedora")}, tiene en conjunto al " +
                $"corte {corte} un saldo {(m.Deudora ? "acreedor" : "deudor")} de {Fmt(Math.Abs(saldo))}: el total " +
                $"de {(m.Nivel1.GetValueOrDefault() == 105 ? "clientes" : "proveedores")} queda contrario a su naturaleza.",
                null));
        }

        // ----- 3. Cuentas con saldo sin código agrupador -----
        foreach (var c in activas.Where(c => c.Agrupador == null))
        {
            var saldo = SaldoCorte(c);
            // Balances under half a cent count as zero, so an uncoded account with no real balance
            // is not reported.
            if (Math.Abs(saldo) < MedioCentavo)
            {
                continue;
            }

            conHallazgo.Add(c.Id);
            hallazgos.Add(new HallazgoContable(
                "sin_agrupador",
                GravedadHallazgo.ARevisar,
                alias,
                CodigoFormateado(c),
                c.Nombre,
                saldo,
                $"La cuenta tiene saldo de {Fmt(saldo)} al corte {corte} y no tiene código agrupador del SAT, ni " +
                $"propio ni de su cuenta superior: no se puede clasificar con certeza en los estados financieros.",
                null));
        }

        // ----- 4. Naturaleza de la cuenta contraria a la de su agrupador -----
        foreach (var c in activas.Where(c => c.Nivel1.HasValue))
        {
            var nivel1 = c.Nivel1!.Value;
            // Codes in ContraCuentasNormales are left out of this check only; they still go
            // through step 2.
            if (ContraCuentasNormales.Contains(nivel1))
            {
                continue;
            }

            var saldo = SaldoCorte(c);
            if (Math.Abs(saldo) < MedioCentavo)
            {
                continue;
            }

            // A code that maps to no rubro cannot be compared with the account's nature and is
            // skipped.
            if (EstadosFinancieros.RubroDe(nivel1) is not { } rubro)
            {
                continue;
            }

            // In financing results only codes for which NaturalezaDeResultado gives an expected
            // nature are judged.
            if (rubro == RubroFinanciero.ResultadoFinanciamiento && NaturalezaDeResultado(nivel1) is null)
            {
                continue;
            }

            // The anomaly test is done by EstadosFinancieros.NaturalezaAnomala; the branches below
            // only choose the wording of the finding.
            if (!EstadosFinancieros.NaturalezaAnomala(c.EsBalance, c.Tipo, c.Deudora, nivel1, rubro))
            {
                continue;
            }

            string contexto;
            // Three cases: the account and its code fall on different statements; both are balance
            // but on different sides; both are results but with opposite natures.
            if (EstadosFinancieros.EsRubroDeBalance(rubro) != c.EsBalance)
            {
                contexto = $"La cuenta es de {(c.EsBalance ? "balance" : "resultados")} (Tipo {c.Tipo}) pero su " +
                           $"agrupador {c.Agrupador} es de {(c.EsBalance ? "resultados" : "balance")}.";
            }
            else if (c.EsBalance)
            {
                contexto = $"La cuenta es de {NombreLado(LadoDeTipo(c.Tipo))} por su naturaleza (Tipo {c.Tipo}) pero " +
                           $"su agrupador {c.Agrupador} es de {NombreLado(LadoDeRubro(rubro))}: el balance la presenta " +
                           $"según el agrupador.";
            }
            else
            {
                contexto = $"La cuenta está configurada con naturaleza {(c.Deudora ? "deudora" : "acreedora")} " +
                           $"(Tipo {c.Tipo}) y su agrupador {c.Agrupador} la espera {(c.Deudora ? "acreedora" : "deudora")}. " +
                           $"CONTPAQi la presenta según su naturaleza, no según el agrupador (por ejemplo, en ingresos " +
                           $"y no en gastos); revisa cuál de las dos está mal.";
            }

            conHallazgo.Add(c.Id);
            hallazgos.Add(new HallazgoContable(
                "naturaleza_contra_agrupador",
                GravedadHallazgo.ARevisar,
                alias,
                CodigoFormateado(c),
                c.Nombre,
                saldo,
                contexto,
                null));
        }

        // ----- 5. Depreciación acumulada mayor que el activo fijo -----
        var depreciacion = activas.Where(c => c.Nivel1 == 171).Sum(c => SaldoCorte(c));
        // Both sums use the raw cut balance; the depreciation sum covers code 171 and the asset
        // sum covers codes 152 to 170 inclusive.
        var activoFijo = activas.Where(c => c.Nivel1 is >= 152 and <= 170).Sum(c => SaldoCorte(c));
        // Depreciation of 1,200 against fixed assets of 1,000 gives one finding for 200; equal
        // sums give none.
        if (depreciacion - activoFijo >= MedioCentavo)
        {
            hallazgos.Add(new HallazgoContable(
                "depreciacion_mayor",
                GravedadHallazgo.ARevisar,
                alias,
                null,
                null,
                depreciacion - activoFijo,
                $"La depreciación acumulada (agrupador 171) suma {Fmt(depreciacion)} al corte {corte} y el activo " +
                $"fijo que deprecia (152 a 170, sin terrenos) suma {Fmt(activoFijo)}: la depreciación excede al " +
                $"activo por {Fmt(depreciacion - activoFijo)}.",
                null));
        }

        // ----- 6. Capital contable negativo -----
        var capital = estados.Balance.Total("capital_contable").Actual;
        // Capital comes from the statements' balance total rather than from the saldos read here;
        // below -0.005 it is reported as Grave.
        if (capital < -MedioCentavo)
        {
            hallazgos.Add(new HallazgoContable(
                "capital_negativo",
                GravedadHallazgo.Grave,
                alias,
                null,
                null,
                capital,
                $"El capital contable al corte {corte}, con la utilidad del ejercicio, es de {Fmt(capital)}: los " +
                $"pasivos superan a los activos. Es una situación de la empresa que hay que atender con el " +
                $"cliente, no un error de captura.",
                null));
        }

        // ----- 7. Cuenta de cuadre de CONTPAQi con movimientos -----
        var movCuadre = (await _lector.MovimientosCuadreAsync(alias, anio, ct))
            .Where(m => m.Movimientos > 0)
            .OrderBy(m => m.Periodo)
            .ToList();

        // Only periods with at least one movement are kept, and all of them go into a single
        // finding whose amount is the sum of their nets.
        if (movCuadre.Count > 0)
        {
            // If the catalog has no _CUADRE account, the finding still shows that literal code,
            // with no name.
            var cuadre = cuentas.Values.FirstOrDefault(a => a.EsCuadre);
            var detalle = string.Join("; ", movCuadre.Select(m => $"{anio:D4}-{m.Periodo:D2}: {m.Movimientos} movimiento(s), neto {Fmt(m.Neto)}"));
            hallazgos.Add(new HallazgoContable(
                "cuenta_cuadre",
                GravedadHallazgo.Grave,
                alias,
                cuadre is null ? "_CUADRE" : CodigoFormateado(cuadre),
                cuadre?.Nombre,
                movCuadre.Sum(m => m.Neto),
                $"La cuenta de cuadre de CONTPAQi tiene movimientos en el ejercicio {anio} ({detalle}). CONTPAQi " +
                $"advierte que con ella la información pudiera no ser correcta; sus saldos pueden estar en cero " +
                $"y aun así hay pólizas descuadradas.",
                null));
        }

        // ----- 8. Saldos que no cuadran con los movimientos, en las cuentas con hallazgo -----
        await SaldosSinCuadrarAsync(alias, rango, anio, conHallazgo, cuentas, CodigoFormateado, hallazgos, ct);

        // ----- 9. Contabilidad atrasada: meses del rango con CFDI y sin pólizas -----
        await ContabilidadAtrasadaAsync(empresa, rango, estados, hallazgos, ct);

        return hallazgos;
    }

    // ---------------------------------------------------------------
    //  Contabilidad atrasada
    // ---------------------------------------------------------------

    /// <summary>
    /// Un hallazgo por cada mes del rango en que la empresa tiene CFDI vigentes (por su fecha de
    /// flujo) y la base no tiene ninguna póliza.
    /// </summary>
    private async Task ContabilidadAtrasadaAsync(
        Empresa empresa,
        RangoMeses rango,
        ResultadoEstadosFinancieros estados,
        List<HallazgoContable> hallazgos,
        CancellationToken ct)
    {
        var alias = estados.BaseUsada!;

        // The date filter runs in the database through PorPeriodoFlujo; the type filter and
        // grouping run in memory, building a CfdiDescargado only to call FechaFlujo. The result is
        // a count per (year, month) of flow date.
        var cfdis = (await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado)
                .PorPeriodoFlujo(rango.Inicio, rango.Fin)
                .Select(c => new { c.TipoComprobante, c.Fecha, c.FechaPago })
                .ToListAsync(ct))
            .Where(c => TiposCfdi.Contains(c.TipoComprobante))
            .Select(c => new CfdiDescargado { TipoComprobante = c.TipoComprobante, Fecha = c.Fecha, FechaPago = c.FechaPago }.FechaFlujo())
            .GroupBy(f => (f.Year, f.Month))
            .ToDictionary(g => g.Key, g => g.Count());
        // With no CFDI in the range nothing can be late, and CONTPAQi is not queried for policy
        // counts.
        if (cfdis.Count == 0)
        {
            return;
        }

        // Every year from AnioDesde to AnioHasta, inclusive.
        var anios = Enumerable.Range(rango.AnioDesde, rango.AnioHasta - rango.AnioDesde + 1).ToList();
        // Rows for the same year and period are summed, so repeated rows do not make ToDictionary
        // throw.
        var polizas = (await _lector.ConteoPolizasPorPeriodoAsync(alias, anios, ct))
            .GroupBy(p => (p.Anio, p.Periodo))
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Polizas));

        // Walks the range month by month; a month is reported only when it has CFDI and its policy
        // count is zero or has no row.
        for (var mes = rango.Inicio; mes <= rango.Fin; mes = mes.AddMonths(1))
        {
            var clave = (mes.Year, mes.Month);
            if (!cfdis.TryGetValue(clave, out var conteo) || polizas.GetValueOrDefault(clave) > 0)
            {
                continue;
            }

            var periodo = $"{mes.Year:D4}-{mes.Month:D2}";
            hallazgos.Add(new HallazgoContable(
                "contabilidad_atrasada",
                GravedadHallazgo.ARevisar,
                alias,
                null,
                null,
                null,
                $"En {periodo} hay {conteo} CFDI vigente(s) y la contabilidad no tiene ninguna póliza en ese mes: " +
                $"la contabilidad puede estar atrasada.",
                periodo));
        }
    }

    private static bool? NaturalezaDeResultado(int? nivel1)
        => EstadosFinancieros.NaturalezaDeResultado(nivel1);

    private static int LadoDeTipo(char t) => EstadosFinancieros.LadoDeTipo(t);

    /// <summary>
    /// Lado de un rubro del balance: activo (0), pasivo (1) o capital (2).
    /// </summary>
    private static int LadoDeRubro(RubroFinanciero r) => EstadosFinancieros.LadoDeRubro(r);

    /// <summary>
    /// Any value other than 0 or 1 reads as capital.
    /// </summary>
    private static string NombreLado(int lado) => lado switch
    {
        0 => "activo",
        1 => "pasivo",
        _ => "capital"
    };

    /// <summary>
    /// Invariant N2 uses commas for thousands and two decimals: 1234.5 prints as 1,234.50.
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------
    //  Saldos que no cuadran con los movimientos
    // ---------------------------------------------------------------

    private async Task SaldosSinCuadrarAsync(
        string alias,
        RangoMeses rango,
        int anioCorte,
        HashSet<int> ids,
        Dictionary<int, Cta> cuentas,
        Func<Cta, string> codigo,
        List<HallazgoContable> hallazgos,
        CancellationToken ct)
    {
        // With no flagged account, none of the reads below happen.
        if (ids.Count == 0)
        {
            return;
        }

        // Los meses del periodo, con su ejercicio.
        var meses = new List<(int Anio, int Periodo)>();
        // Lists every month of the range with its year; a range from November to February of the
        // next year yields November, December, January and February.
        for (var anio = rango.AnioDesde; anio <= rango.AnioHasta; anio++)
        {
            var desde = anio == rango.AnioDesde ? rango.MesDesde : 1;
            var hasta = anio == rango.AnioHasta ? rango.MesHasta : 12;
            for (var m = desde; m <= hasta; m++)
            {
                meses.Add((anio, m));
            }
        }

        var ejerciciosNecesarios = meses.Select(m => m.Anio).Distinct().ToList();
        // Sorted ids fix the order of the queries and of the findings added below.
        var orden = ids.OrderBy(i => i).ToList();

        // Qué ejercicio es cada uno de CONTPAQi, y dónde guarda cada saldo el mes que le
        // corresponde ((cuenta, ejercicio) -> Importes por mes).
        var saldos = await _lector.SaldosAlCorteAsync(alias, orden, anioCorte, ejerciciosNecesarios, ct);
        var catalogoCompleto = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, alias, ct);
        // Maps each ejercicio id to its year; balance rows whose ejercicio is not in the catalog
        // are dropped below.
        var anioDeEjercicio = catalogoCompleto.Ejercicios.ToDictionary(e => e.Id, e => e.Anio);

        // One call fetches the movements of every month of the range for all flagged accounts at
        // once.
        var porMes = await _lector.MovimientosAsync(
            alias, meses.Select(m => new PeriodoContable(m.Anio, m.Periodo)).ToList(), orden, ct);

        // Los saldos del periodo, por cuenta y por mes del periodo.
        var cargosSaldo = new Dictionary<(int Id, int Anio), IReadOnlyList<decimal>>();
        var abonosSaldo = new Dictionary<(int Id, int Anio), IReadOnlyList<decimal>>();
        foreach (var s in saldos.CargosYAbonos)
        {
            if (!anioDeEjercicio.TryGetValue(s.IdEjercicio, out var ej))
            {
                continue;
            }

            // Tipo 2 rows fill the charges and Tipo 3 rows the credits; any other type is ignored,
            // and a later row for the same account and year replaces an earlier one.
            if (s.Tipo == 2)
            {
                cargosSaldo[(s.IdCuenta, ej)] = s.Importes;
            }
            else if (s.Tipo == 3)
            {
                abonosSaldo[(s.IdCuenta, ej)] = s.Importes;
            }
        }

        foreach (var id in orden)
        {
            if (!cuentas.TryGetValue(id, out var c))
            {
                continue;
            }

            var movs = porMes.Where(m => m.IdCuenta == id).ToList();

            decimal cargosS = 0, abonosS = 0, cargosT = 0, abonosT = 0;
            var sinComparacion = false;
            foreach (var mes in meses)
            {
                // If either row is missing for any year of the range, the account is skipped
                // entirely rather than compared on partial data.
                if (!cargosSaldo.TryGetValue((id, mes.Anio), out var cs) ||
                    !abonosSaldo.TryGetValue((id, mes.Anio), out var abs))
                {
                    sinComparacion = true;
                    break;
                }

                // Importes is indexed by month minus one, so month 1 reads index 0; meses never
                // holds a month above 12.
                cargosS += cs[mes.Periodo - 1];
                abonosS += abs[mes.Periodo - 1];

                // Each movement adds to charges or credits according to its Cargo flag.
                foreach (var m in movs.Where(m => m.Ejercicio == mes.Anio && m.Periodo == mes.Periodo))
                {
                    if (m.Cargo)
                    {
                        cargosT += m.Importe;
                    }
                    else
                    {
                        abonosT += m.Importe;
                    }
                }
            }

            if (sinComparacion)
            {
                continue;
            }

            // Reported when either gap exceeds 0.01: charges of 100.00 against 100.01 pass,
            // against 100.02 they do not.
            if (Math.Abs(cargosS - cargosT) <= Tolerancia && Math.Abs(abonosS - abonosT) <= Tolerancia)
            {
                continue;
            }

            // The amount is the sum of both absolute gaps: 5 on charges and 3 on credits give 8.
            hallazgos.Add(new HallazgoContable(
                "saldos_sin_cuadrar",
                GravedadHallazgo.ARevisar,
                alias,
                codigo(c),
                c.Nombre,
                Math.Abs(cargosS - cargosT) + Math.Abs(abonosS - abonosT),
                $"En {rango.DesdeTexto} a {rango.HastaTexto} los saldos de CONTPAQi dicen cargos de {Fmt(cargosS)} y abonos de {Fmt(abonosS)}, pero sus movimientos de pólizas suman cargos de {Fmt(cargosT)} y abonos de {Fmt(abonosT)}. Los saldos pueden estar desactualizados: conviene recalcularlos en CONTPAQi.",
                null));
        }
    }

    /// <summary>Una cuenta del catálogo con su agrupador ya heredado.</summary>
    private sealed class Cta
    {
        public int Id;
        public string Codigo = "";
        public string Nombre = "";
        public char Tipo;
        /// <summary>
        /// Null when no code was found on the account or anywhere up its parent chain.
        /// </summary>
        public string? Agrupador;
        public int? Nivel1;
        public bool Afectable;
        /// <summary>
        /// A value of 1 marks the account that the client and supplier roll-up in criterion 2 stops
        /// at.
        /// </summary>
        public int CtaMayor;
        public int? Superior;

        /// <summary>Tipos A a F: cuentas de balance.</summary>
        public bool EsBalance => Tipo is >= 'A' and <= 'F';

        /// <summary>Naturaleza deudora: A, C, E y G.</summary>
        public bool Deudora => Tipo is 'A' or 'C' or 'E' or 'G';

        /// <summary>
        /// Compared against the trimmed code, exactly and case-sensitively.
        /// </summary>
        public bool EsCuadre => Codigo == "_CUADRE";
    }
}
