using System.Text.Json;
using System.Text.Json.Serialization;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Determinación mensual de IVA de una empresa: el cierre congelado con sus avisos, o el cálculo en
/// vivo con el saldo a favor y las retenciones diferidas arrastrados desde el último cierre dentro
/// de una ventana de <see cref="MesesDeArrastre"/> meses. También arma los renglones para la
/// gráfica, los cancelados del mes y el IVA acreditable por importación para el listado.
/// </summary>
public sealed partial class ServicioDeterminacionIva
{
    /// <summary>Ventana de arrastre mensual.</summary>
    private const int MesesDeArrastre = 12;
    private readonly AppDbContext _db;
    private readonly IMemoryCache? _cache;

    private const string Isr = "001";
    private const string Ieps = "003";

    /// <summary><paramref name="cache"/> es opcional: respalda el IVA de importación que pide el listado.</summary>
    public ServicioDeterminacionIva(AppDbContext db, IMemoryCache? cache = null)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>
    /// Clave con la que se guarda en la caché de memoria el IVA acreditable por importación de una
    /// empresa-mes.
    /// </summary>
    public static string ClaveImportacion(int empresaId, int anio, int mes) =>
        $"iva-importacion:{empresaId}:{anio}:{mes}";

    /// <summary>
    /// Los cálculos en caché no se enteran cuando cambian los CFDI de una empresa. Cancela el sello
    /// de esa empresa para que todos sus meses en caché se recalculen.
    /// </summary>
    public void InvalidarImportacion(int empresaId)
    {
        var clave = ClaveSelloImportacion(empresaId);
        // Entries are stored only after their sello exists, so with no sello there is nothing of
        // this company left to expire.
        if (_cache is null ||
            !_cache.TryGetValue(clave, out CancellationTokenSource? anterior) || anterior is null)
            return;
        // After the removal the next SelloImportacion creates a new source. Entries stored from
        // then on depend on it, not on the cancelled one.
        _cache.Remove(clave);
        anterior.Cancel();
    }

    /// <remarks>
    /// Clave del sello de una empresa: todas sus entradas de importación en caché dependen de él.
    /// </remarks>
    public static string ClaveSelloImportacion(int empresaId) =>
        $"iva-importacion-sello:{empresaId}";

    /// <summary>Determinación de un mes: el congelado tal cual, o el cálculo corrido y marcado.</summary>
    public async Task<DeterminacionMes> ObtenerAsync(
        int empresaId, int anio, int mes, CancellationToken ct)
    {
        // Also loads the compressed result, which the frozen branch needs to deserialize.
        var cierre = await CierreVigenteAsync(empresaId, anio, mes, ct, conResultado: true);
        if (cierre is null)
            return await CalcularAsync(empresaId, anio, mes, ct);

        if (cierre.ResultadoComprimido is null)
        {
            // Un cierre sin resultado guardado se muestra con el cálculo en vivo, marcado como
            // cerrado.
            var calculado = await CalcularAsync(empresaId, anio, mes, ct);
            return calculado with
            {
                Cerrado = true,
                Version = cierre.Version,
                Cierre = cierre,
                SinResultado = true,
            };
        }

        // El resultado congelado no se recalcula: lo que cambió desde el cierre se avisa.
        var congelado = Deserializar(cierre);
        var avisos = new List<AvisoIva>();
        // These checks run against the live database, not the package. New avisos are appended
        // after the frozen ones; with none, the frozen determination is returned as stored.
        var aviso = await AvisoMesAnteriorAsync(empresaId, anio, mes, cierre, congelado.Resultado, ct);
        if (aviso is not null)
            avisos.Add(aviso);
        aviso = await AvisoCombustibleTrasCierreAsync(empresaId, anio, mes, cierre, ct);
        if (aviso is not null)
            avisos.Add(aviso);
        aviso = await AvisoPedimentosTrasCierreAsync(empresaId, anio, mes, congelado.Resultado, ct);
        if (aviso is not null)
            avisos.Add(aviso);
        return avisos.Count == 0
            ? congelado
            : congelado with
            {
                Resultado = congelado.Resultado with
                {
                    Avisos = congelado.Resultado.Avisos.Concat(avisos).ToList(),
                },
            };
    }

    /// <summary>
    /// Aviso cuando hay CFDI de combustible del mes cuyo estado de cuenta se leyó después del
    /// cierre: se avisa para que reabras el mes y recalcules.
    /// </summary>
    private async Task<AvisoIva?> AvisoCombustibleTrasCierreAsync(
        int empresaId, int anio, int mes, DeterminacionIva cierre, CancellationToken ct)
    {
        var inicio = new DateTime(anio, mes, 1);
        // The end date passed is the last day of the month, e.g. 2024-02-29 for February 2024.
        var hay = await Vigentes(empresaId)
            .Where(c => c.EsCombustible && !c.EsCancelado &&
                        c.CombustibleLeidoUtc > cierre.CerradoUtc)
            .PorPeriodoFlujo(inicio, inicio.AddMonths(1).AddDays(-1))
            .AnyAsync(ct);

        return hay
            ? new AvisoIva(
                TipoAvisoIva.CombustibleLeidoTrasCierre,
                "Hay estados de cuenta de combustible leídos después del cierre; reabre el mes para incluirlos.")
            : null;
    }

    /// <summary>
    /// Aviso cuando hay pedimentos del mes que no están en el cierre: el resultado se seguiría
    /// mostrando del paquete, sin lo que llegó después.
    /// </summary>
    private async Task<AvisoIva?> AvisoPedimentosTrasCierreAsync(
        int empresaId, int anio, int mes, ResultadoDeterminacion congelado, CancellationToken ct)
    {
        // CFDI ids of the import rows frozen in the package. Any current pedimento of the month
        // not in this set arrived after the closing.
        var enCierre = congelado.Renglones
            .Where(r => r.Renglon.Origen == OrigenRenglonIva.Importacion)
            .Select(r => r.Renglon.CfdiId)
            .ToHashSet();
        var (pedimentos, decisiones) = await PedimentosDelMesAsync(empresaId, anio, mes, ct);
        // Pedimentos whose concepts are all discarded are not counted, even if they are missing
        // from the closing.
        var total = pedimentos.Count(c =>
            !enCierre.Contains(c.Id) && c.ConceptosPedimento.Any(p =>
                decisiones.GetValueOrDefault(c.Id)?.Excluidos().Contains(p.NumConcepto) != true));
        return total == 0
            ? null
            : new AvisoIva(
                TipoAvisoIva.PedimentoTrasCierre,
                $"Hay {total} CFDI de pedimento del mes que no están en el cierre; reabre el mes para incluirlos.");
    }

    /// <summary>
    /// Aviso cuando cambió el mes anterior después de cerrar éste: su cierre vigente es más reciente
    /// o, si no tiene, el saldo y el diferido que arrastraría hoy difieren de los congelados en más
    /// de un peso.
    /// </summary>
    private async Task<AvisoIva?> AvisoMesAnteriorAsync(
        int empresaId, int anio, int mes, DeterminacionIva cierre,
        ResultadoDeterminacion congelado, CancellationToken ct)
    {
        // AddMonths rolls January back to December of the previous year.
        var anterior = new DateTime(anio, mes, 1).AddMonths(-1);
        var cierreAnterior = await CierreVigenteAsync(empresaId, anterior.Year, anterior.Month, ct);
        bool cambio;
        if (cierreAnterior is not null)
        {
            // When the previous month has a closing only the timestamps are compared; its amounts
            // are not checked.
            cambio = cierreAnterior.CerradoUtc > cierre.CerradoUtc;
        }
        else
        {
            // This recomputes the previous month with its own carry chain, so checking one frozen
            // month can run up to a full window of live months.
            var actual = (await CalcularAsync(empresaId, anterior.Year, anterior.Month, ct)).Resultado;
            // Mirrors the carry rule: a month with a devolution passes no saldo forward.
            var saldo = await _db.DevolucionesIva
                .AsNoTracking()
                .AnyAsync(d => d.EmpresaId == empresaId &&
                               d.Anio == anterior.Year && d.Mes == anterior.Month, ct)
                ? 0m : actual.SaldoRemanente;
            // The tolerance is one peso on each amount. A frozen 1500.40 against 1501.20 today
            // differs by 0.80 and raises no aviso.
            cambio = Math.Abs(saldo - congelado.SaldoAFavorDisponible) > 1m ||
                     Math.Abs(actual.DiferidoQueSale - congelado.DiferidoQueLlega) > 1m;
        }
        return cambio
            ? new AvisoIva(
                TipoAvisoIva.MesAnteriorCambio,
                "El mes anterior cambió después de que cerraste este mes; el saldo a favor y las retenciones diferidas que arrastra pueden haber cambiado. Revisa el mes anterior y vuelve a calcular este mes.")
            : null;
    }

    /// <summary>Determinación en vivo del mes, con el arrastre encadenado entre meses.</summary>
    public async Task<DeterminacionMes> CalcularAsync(
        int empresaId, int anio, int mes, CancellationToken ct)
    {
        var rfc = await RfcAsync(empresaId, ct);
        var arrastre = await ArrastreAsync(empresaId, rfc, anio, mes, ct);

        // Completitud de las descargas del SAT del mes.
        var avisos = new List<AvisoIva>();
        var huecosPorTipo = await CoberturaDescargasIva.MesesFaltantesAsync(
            _db, empresaId, anio, [mes], ct);
        // With both types missing, the aviso reads "emitidos y recibidos".
        var huecos = huecosPorTipo.Select(f => f.Tipo == TipoSolicitud.Emitidas ? "emitidos" : "recibidos").ToList();
        if (huecos.Count > 0)
            avisos.Add(new AvisoIva(TipoAvisoIva.DescargasIncompletas, $"Las descargas del SAT no cubren todos los días del mes en CFDI {string.Join(" y ", huecos)}; puede faltar información en el cálculo."));

        if (arrastre.Incompleto)
            avisos.Add(new AvisoIva(TipoAvisoIva.ArrastreIncompleto, "Hay movimientos de hace 12 meses sin un mes cerrado que los respalde; el saldo a favor y las retenciones diferidas pueden estar incompletos."));

        // The avisos gathered here come first; CalcularDeDatos appends the row-building avisos to
        // this same list.
        return await CalcularMesAsync(empresaId, rfc, anio, mes, arrastre.Saldo, arrastre.Diferido, avisos, ct);
    }

    /// <summary>
    /// Renglones de un rango de meses, en vivo y sin arrastre: la materia prima de la
    /// gráfica de IVA.
    /// </summary>
    public async Task<IReadOnlyList<RenglonesMesIva>> RenglonesAsync(
        int empresaId, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        var datos = await CargarRangoAsync(empresaId, desde, hasta, ct);
        var meses = new List<RenglonesMesIva>();
        // Sorted explicitly because the dictionary gives no order.
        foreach (var ((anio, mes), datosMes) in datos.OrderBy(x => x.Key.Anio).ThenBy(x => x.Key.Mes))
        {
            var (renglones, notasPpd, avisos) = ArmadorRenglonesIva.Armar(datosMes);
            // Cada CFDI cuenta una sola vez por mes aunque aparezca por dos caminos (vigentes y
            // pedimento); el primero gana.
            var cfdis = datosMes.Cfdis.Concat(datosMes.Pedimentos)
                .GroupBy(c => c.Id)
                .ToDictionary(g => g.Key, g => g.First());
            meses.Add(new RenglonesMesIva(anio, mes, renglones
                .Select(r => ConDatosDelCfdi(r, cfdis[r.CfdiId]))
                .ToList(), notasPpd, avisos));
        }
        return meses;
    }

    private static RenglonIvaCfdi ConDatosDelCfdi(RenglonIva r, CfdiDescargado c)
    {
        // Una NC se cuenta restando: IEPS e ISR retenido en negativo.
        var signoNc = c.TipoComprobante == "E" ? -1m : 1m;
        var iepsCfdi = c.Impuestos
            .Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == Ieps)
            .Sum(i => i.ImporteMxn) * signoNc;
        var isrCfdi = c.Impuestos
            .Where(i => i.Tipo == TipoImpuesto.Retencion && i.Impuesto == Isr)
            .Sum(i => i.ImporteMxn) * signoNc;
        // Not cancelled and no cancellation date; CanceladosPorMesAsync overrides both.
        return new RenglonIvaCfdi(r, c.UsoCfdi, false, null, iepsCfdi, isrCfdi);
    }

    /// <summary>
    /// CFDI cancelados que el mes contó, con su fecha de cancelación; los pedimentos quedan fuera.
    /// </summary>
    public async Task<IReadOnlyList<RenglonIvaCfdi>> CanceladosDelMesAsync(
        int empresaId, int anio, int mes, CancellationToken ct)
    {
        var inicio = new DateTime(anio, mes, 1);
        // Start and end are the same first day, so the range covers exactly one month.
        var fin = inicio;
        var porMes = await CanceladosPorMesAsync(empresaId, inicio, fin, ct);
        // A month with no cancelled CFDI yields an empty list.
        return porMes.GetValueOrDefault((anio, mes)) ?? [];
    }

    /// <summary>
    /// Los cancelados en un rango, agrupados por mes: lo usa el listado multiempresa, que de otro
    /// modo repetiría las consultas por cada mes de cada empresa.
    /// </summary>
    public async Task<IReadOnlyDictionary<(int Anio, int Mes), IReadOnlyList<RenglonIvaCfdi>>>
        CanceladosPorMesAsync(int empresaId, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        var resultado = new Dictionary<(int Anio, int Mes), IReadOnlyList<RenglonIvaCfdi>>();
        // The days are dropped, so any date in a month stands for the whole month.
        var inicio = new DateTime(desde.Year, desde.Month, 1);
        var fin = new DateTime(hasta.Year, hasta.Month, 1);

        var cfdis = await _db.Cfdis
            .AsNoTracking()
            .AsSplitQuery()
            .Include(c => c.Impuestos)
            .Include(c => c.Relaciones).ThenInclude(r => r.ImpuestosDR)
            .Where(c => c.EmpresaId == empresaId && c.EsCancelado &&
                        !c.EsPedimento &&
                        c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga)
            .Where(c => c.TipoComprobante == "P" ||
                        ((c.TipoComprobante == "I" || c.TipoComprobante == "E") &&
                         (c.MetodoPago == null || c.MetodoPago != "PPD")))
            .PorPeriodoFlujo(inicio, fin.AddMonths(1).AddDays(-1))
            .ToListAsync(ct);

        // With no cancelled CFDI, neither the RFC nor the ensamble is queried, so a missing
        // company does not throw here.
        if (cfdis.Count == 0)
            return resultado;

        var agrupados = cfdis.GroupBy(c => new
        {
            c.FechaFlujo().Year,
            c.FechaFlujo().Month,
        }).ToDictionary(g => (g.Key.Year, g.Key.Month), g => g.ToList());

        var rfc = await RfcAsync(empresaId, ct);
        // Sin pedimentos ni sus decisiones: estos cancelados solo necesitan el desglose y la
        // fecha de cancelación.
        var datos = await EnsamblarMesesAsync(empresaId, rfc, inicio, fin, agrupados,
            new Dictionary<(int Anio, int Mes), List<CfdiDescargado>>(),
            new Dictionary<int, DecisionIvaPedimento>(), ct, null);
        var porId = cfdis.ToDictionary(c => c.Id);
        foreach (var mesKey in agrupados.Keys)
        {
            var (renglones, _, _) = ArmadorRenglonesIva.Armar(datos[mesKey]);
            resultado[mesKey] = renglones
                .Select(r =>
                {
                    // Rows here come only from the cancelled CFDI, since no pedimentos were passed
                    // in.
                    var c = porId[r.CfdiId];
                    return ConDatosDelCfdi(r, c) with
                    {
                        Cancelado = true,
                        FechaCancelacion = c.FechaCancelacionSat ?? c.FechaDeteccionCancelacionUtc,
                    };
                })
                .ToList();
        }
        return resultado;
    }

    /// <summary>
    /// Cierres vigentes en un rango de meses: el listado le pregunta si un mes "ya está cerrado".
    /// </summary>
    public async Task<IReadOnlyDictionary<(int Anio, int Mes), DeterminacionIva>> CierresVigentesAsync(
        int empresaId, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        var inicio = new DateTime(desde.Year, desde.Month, 1);
        var fin = new DateTime(hasta.Year, hasta.Month, 1);
        var todos = await CierresPorMesAsync(empresaId, inicio, fin, ct);
        // CierresPorMesAsync loads whole years. For March to May 2024 it returns every 2024
        // closing, and this keeps only March to May.
        return todos
            .Where(k => new DateTime(k.Key.Anio, k.Key.Mes, 1) >= inicio &&
                        new DateTime(k.Key.Anio, k.Key.Mes, 1) <= fin)
            .ToDictionary(k => (k.Key.Anio, k.Key.Mes), k => k.Value);
    }

    /// <summary>
    /// Numerador y denominador del mes según su método: los mismos que divide
    /// <see cref="CalculadoraDeterminacionIva"/>, para mostrarlos como fracción.
    /// </summary>
    public async Task<(decimal Numerador, decimal Denominador)>
        NumeradorYDenominadorAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        var rfc = await RfcAsync(empresaId, ct);
        // Runs with zero saldo, zero diferido and no avisos; only the two factor amounts are read
        // from the result.
        var resultado = CalcularDeDatos(
            await CargarAsync(empresaId, rfc, anio, mes, ct), anio, mes, 0m, 0m, []).Resultado;
        return (resultado.FactorNumerador, resultado.FactorDenominador);
    }

    /// <summary>
    /// IVA acreditable por importación, por empresa y mes, calculado en vivo y sin arrastre. Solo
    /// los meses con algún pedimento y con importe distinto de cero. Usa la caché de memoria si
    /// el host la trae.
    /// </summary>
    public async Task<IReadOnlyDictionary<(int EmpresaId, int Anio, int Mes), decimal>>
        ImportacionAcreditablePorMesAsync(IReadOnlyCollection<int> empresaIds, DateTime desde,
            DateTime hasta, CancellationToken ct)
    {
        var resultado = new Dictionary<(int, int, int), decimal>();
        if (empresaIds.Count == 0)
            return resultado;

        var ids = empresaIds.Distinct().ToArray();
        var inicio = new DateTime(desde.Year, desde.Month, 1);
        var fin = new DateTime(hasta.Year, hasta.Month, 1);

        // Only the months returned here are computed; all others are absent from the result.
        var conPedimento = await MesesConPedimentosAsync(ids, inicio, fin, ct);
        foreach (var grupo in conPedimento.GroupBy(k => k.EmpresaId))
        {
            var rfc = await RfcAsync(grupo.Key, ct);
            // Los meses de una empresa piden la configuración de su ejercicio: una lectura por
            // ejercicio alcanza para todos sus meses.
            var configs = new Dictionary<int, ConfiguracionIva>();
            foreach (var (_, anio, mes) in grupo.OrderBy(k => k.Anio).ThenBy(k => k.Mes))
            {
                var importe = await ImportacionMesAsync(grupo.Key, rfc, anio, mes, configs, ct);
                // Zero amounts are left out, so a missing key means either no pedimento or a zero
                // amount.
                if (importe != 0)
                    resultado[(grupo.Key, anio, mes)] = importe;
            }
        }
        return resultado;
    }

    /// <summary>Empresa-meses del rango con algún pedimento, por su mes de aplicación.</summary>
    private async Task<List<(int EmpresaId, int Anio, int Mes)>> MesesConPedimentosAsync(
        int[] empresaIds, DateTime inicio, DateTime fin, CancellationToken ct)
    {
        var meses = new List<(int EmpresaId, int Anio, int Mes)>();
        foreach (var empresaId in empresaIds)
        {
            var (porMes, _) = await PedimentosDelRangoAsync(empresaId, inicio, fin, ct);
            meses.AddRange(porMes.Keys.Select(k => (empresaId, k.Anio, k.Mes)));
        }
        return meses;
    }

    private async Task<decimal> ImportacionMesAsync(int empresaId, string rfc, int anio, int mes,
        Dictionary<int, ConfiguracionIva> configs, CancellationToken ct)
    {
        // Without a cache every call recomputes the month.
        if (_cache is null)
            return await CalcularImportacionAsync(empresaId, rfc, anio, mes, configs, ct);

        var clave = ClaveImportacion(empresaId, anio, mes);
        // A cached zero also counts as a hit.
        if (_cache.TryGetValue(clave, out decimal cacheado))
            return cacheado;

        // Ver InvalidarImportacion: la caché no sabe de los cambios del CFDI.
        var sello = SelloImportacion(empresaId);
        var calculado = await CalcularImportacionAsync(empresaId, rfc, anio, mes, configs, ct);
        // The entry lives five minutes or until the company's sello is cancelled, whichever comes
        // first.
        _cache.Set(clave, calculado, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = VigenciaImportacion,
        }.AddExpirationToken(new CancellationChangeToken(sello.Token)));
        return calculado;
    }

    /// <summary>Sello de la empresa en la caché; se crea si no existe.</summary>
    private CancellationTokenSource SelloImportacion(int empresaId) =>
        _cache!.GetOrCreate(ClaveSelloImportacion(empresaId), e =>
        {
            // Una fila por empresa: que la presión de memoria no borre los sellos y deje vivas
            // entradas con números viejos.
            e.Priority = CacheItemPriority.NeverRemove;
            return new CancellationTokenSource();
        })!;

    private async Task<decimal> CalcularImportacionAsync(int empresaId, string rfc, int anio,
        int mes, Dictionary<int, ConfiguracionIva> configs, CancellationToken ct) =>
        DesgloseAcreditableIva.De(
            CalcularDeDatos(await CargarAsync(empresaId, rfc, anio, mes, ct, configs), anio, mes,
                    0m, 0m, [])
                .Resultado).Importacion;

    /// <summary>
    /// Vigencia de cada importe de importación en caché; <see cref="InvalidarImportacion"/> lo hace
    /// recalcular antes.
    /// </summary>
    public static readonly TimeSpan VigenciaImportacion = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Configuración de IVA del ejercicio; si no hay, una nueva que hereda de un ejercicio anterior
    /// la respuesta a las notas de compensación.
    /// </summary>
    public async Task<ConfiguracionIva> ConfiguracionAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        var todas = await _db.ConfiguracionesIva.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Ejercicio <= ejercicio)
            .ToListAsync(ct);

        // Only exercises up to the requested one are read, so a later configuration never applies
        // backwards.
        var delEjercicio = todas.FirstOrDefault(c => c.Ejercicio == ejercicio);
        if (delEjercicio is not null)
            return delEjercicio;

        // El método vuelve a todo acreditable; solo la respuesta a las notas de compensación se
        // toma del ejercicio anterior más reciente.
        var anterior = todas.OrderByDescending(c => c.Ejercicio).FirstOrDefault();
        // Built in memory and returned; this method does not add it to the context.
        return new ConfiguracionIva
        {
            EmpresaId = empresaId,
            Ejercicio = ejercicio,
            Metodo = MetodoIva.TodoAcreditable,
            NotasCompensacion = anterior?.NotasCompensacion ?? RespuestaNotasCompensacion.SinResponder,
        };
    }

    /// <summary>
    /// Determinación congelada del mes, vigente. Sin <paramref name="conResultado"/> la consulta se
    /// limita a los campos de su cabecera.
    /// </summary>
    public async Task<DeterminacionIva?> CierreVigenteAsync(
        int empresaId, int anio, int mes, CancellationToken ct, bool conResultado = false)
    {
        var consulta = _db.DeterminacionesIva.AsNoTracking()
            .Where(d => d.EmpresaId == empresaId && d.Anio == anio && d.Mes == mes)
            .OrderByDescending(d => d.Version);

        // The projection leaves out ResultadoComprimido, so header checks do not load the
        // compressed payload.
        DeterminacionIva? cierre = conResultado
            ? await consulta.FirstOrDefaultAsync(ct)
            : await SinResultado(consulta).FirstOrDefaultAsync(ct);

        // Only the highest version counts. If that version is reopened the month has no closing,
        // even when an older version was not reopened.
        return cierre is null or { Reabierto: true } ? null : cierre;
    }

    /// <summary>Proyección del cierre sin el resultado comprimido.</summary>
    private static IQueryable<DeterminacionIva> SinResultado(IQueryable<DeterminacionIva> consulta) =>
        consulta.Select(d => new DeterminacionIva
        {
            Id = d.Id,
            EmpresaId = d.EmpresaId,
            Anio = d.Anio,
            Mes = d.Mes,
            Version = d.Version,
            Metodo = d.Metodo,
            Factor = d.Factor,
            OrigenFactor = d.OrigenFactor,
            Resultado = d.Resultado,
            SaldoRemanente = d.SaldoRemanente,
            DiferidoQueSale = d.DiferidoQueSale,
            CerradoPorId = d.CerradoPorId,
            CerradoUtc = d.CerradoUtc,
            Reabierto = d.Reabierto,
            MotivoReapertura = d.MotivoReapertura,
            ReabiertoPorId = d.ReabiertoPorId,
            ReabiertoUtc = d.ReabiertoUtc,
        });

    /// <summary>Paquete JSON que se guarda al cerrar un mes: el resultado y las notas PPD.</summary>
    public static string Serializar(DeterminacionMes d) =>
        JsonSerializer.Serialize(new Paquete(d.Resultado, d.NotasPpd.ToList()), OpcionesJson);

    /// <summary>Determinación congelada de un cierre a partir de su resultado comprimido.</summary>
    public static DeterminacionMes Deserializar(DeterminacionIva cierre)
    {
        // A closing read with the header-only projection has no compressed result and throws here,
        // so it must be read with conResultado.
        var comprimido = cierre.ResultadoComprimido
            ?? throw new InvalidOperationException("El cierre de IVA no trae resultado.");
        return Deserializar(CompresionResultadoIva.Descomprimir(comprimido), cierre);
    }

    private static DeterminacionMes Deserializar(string json, DeterminacionIva cierre)
    {
        var paquete = JsonSerializer.Deserialize<Paquete>(json, OpcionesJson)
            ?? throw new InvalidOperationException("El cierre de IVA no trae resultado.");
        // Marked as closed with the closing's version; SinResultado stays false because the
        // package was found.
        return new DeterminacionMes(paquete.Resultado, paquete.NotasPpd, true, cierre.Version, cierre, false);
    }

    private async Task<string> RfcAsync(int empresaId, CancellationToken ct) =>
        await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Rfc)
            .FirstOrDefaultAsync(ct)
        ?? throw new InvalidOperationException($"Empresa {empresaId} no existe.");

    private async Task<DeterminacionMes> CalcularMesAsync(int empresaId, string rfc, int anio, int mes,
        decimal saldo, decimal diferido, List<AvisoIva> avisosPrevios, CancellationToken ct) =>
        CalcularDeDatos(await CargarAsync(empresaId, rfc, anio, mes, ct), anio, mes, saldo, diferido,
            avisosPrevios);

    /// <summary>Arma los renglones del mes y corre la calculadora con el arrastre recibido.</summary>
    private static DeterminacionMes CalcularDeDatos(DatosMesIva datos, int anio, int mes,
        decimal saldo, decimal diferido, List<AvisoIva> avisosPrevios)
    {
        var (renglones, notasPpd, avisos) = ArmadorRenglonesIva.Armar(datos);
        // Armar's avisos are added to the caller's list, and that list goes into the result. A
        // caller that passes its own list sees it grow.
        avisosPrevios.AddRange(avisos);
        var config = datos.Config;
        var resultado = CalculadoraDeterminacionIva.Calcular(new EntradaDeterminacion(
            anio, mes, config.Metodo, config.FactorAnual, renglones, diferido, saldo, avisosPrevios));
        return new DeterminacionMes(resultado, notasPpd, false, null, null, false);
    }

    /// <summary>
    /// Saldo a favor y diferido que llegan al mes: parte del último cierre vigente de la ventana
    /// (o del inicio de la ventana si no hay) y recalcula en vivo los meses siguientes hasta el
    /// anterior al pedido. Un mes con devolución no arrastra saldo.
    /// </summary>
    private async Task<Arrastre> ArrastreAsync(int empresaId, string rfc, int anio, int mes, CancellationToken ct)
    {
        var fin = new DateTime(anio, mes, 1);
        var inicio = fin.AddMonths(-MesesDeArrastre);
        // For May 2024 the window runs from May 2023 to April 2024; the filter below excludes fin
        // itself.
        var cierres = await CierresPorMesAsync(empresaId, inicio, fin, ct);
        var devoluciones = await DevolucionesPorMesAsync(empresaId, inicio, fin, ct);

        decimal saldo = 0m;
        decimal diferido = 0m;
        var desde = inicio;
        (int Anio, int Mes)? ultimoCierre = cierres.Keys
            .Where(k => new DateTime(k.Anio, k.Mes, 1) >= inicio && new DateTime(k.Anio, k.Mes, 1) < fin)
            .OrderBy(k => k)
            .Cast<(int Anio, int Mes)?>()
            .LastOrDefault();
        // A devolution in the closed month zeroes the saldo but keeps its deferred withholdings.
        if (ultimoCierre is { } cierre)
        {
            saldo = cierres[cierre].SaldoRemanente;
            diferido = cierres[cierre].DiferidoQueSale;
            if (devoluciones.Contains(cierre))
                saldo = 0m;
            desde = new DateTime(cierre.Anio, cierre.Mes, 1).AddMonths(1);
        }

        var incompleto = false;
        var configs = new Dictionary<int, ConfiguracionIva>();
        // When the last closing is the month just before, desde equals fin and nothing is loaded
        // or recomputed.
        var datos = desde < fin
            ? await CargarRangoAsync(empresaId, rfc, desde, fin.AddMonths(-1), ct, configs)
            : new Dictionary<(int Anio, int Mes), DatosMesIva>();
        for (var m = desde; m < fin; m = m.AddMonths(1))
        {
            // The ensamble creates an entry for every month from desde up to the month before fin,
            // so this index always finds the month.
            var datosMes = datos[(m.Year, m.Month)];
            // Sin cierre en la ventana, los movimientos de su primer mes no traen el arrastre previo.
            if (m == inicio && (datosMes.Cfdis.Count > 0 || datosMes.Pedimentos.Count > 0))
                incompleto = true;
            var resultado = CalcularDeDatos(datosMes, m.Year, m.Month, saldo, diferido, []).Resultado;
            // Same devolution rule as for the closing: the saldo resets and the diferido still
            // carries.
            saldo = devoluciones.Contains((m.Year, m.Month)) ? 0m : resultado.SaldoRemanente;
            diferido = resultado.DiferidoQueSale;
        }
        return new Arrastre(saldo, diferido, incompleto);
    }

    /// <summary>Cierres congelados por mes (el último vigente de cada uno).</summary>
    private async Task<Dictionary<(int Anio, int Mes), DeterminacionIva>> CierresPorMesAsync(
        int empresaId, DateTime desde, DateTime hasta, CancellationToken ct)
    {
        // The filter is by year only, so whole calendar years are loaded and callers narrow them
        // to the months they need.
        var todosLosCierres = await SinResultado(_db.DeterminacionesIva.AsNoTracking()
                .Where(d => d.EmpresaId == empresaId
                            && d.Anio >= desde.Year && d.Anio <= hasta.Year))
            .ToListAsync(ct);
        // Same rule as CierreVigenteAsync: the highest version of each month wins, and a reopened
        // one leaves the month without a closing.
        return todosLosCierres
            .GroupBy(d => (d.Anio, d.Mes), x => x)
            .Select(g => g.OrderByDescending(d => d.Version).First())
            .Where(d => !d.Reabierto)
            .ToDictionary(d => (d.Anio, d.Mes));
    }

    /// <summary>Meses con una devolución: su saldo a favor no se arrastra.</summary>
    private async Task<HashSet<(int Anio, int Mes)>> DevolucionesPorMesAsync(
        int empresaId, DateTime desde, DateTime hasta, CancellationToken ct) =>
        (await _db.DevolucionesIva.AsNoTracking()
            .Where(d => d.EmpresaId == empresaId && d.Anio >= desde.Year && d.Anio <= hasta.Year)
            .ToListAsync(ct))
            .Select(d => (d.Anio, d.Mes))
            .ToHashSet();

    /// <summary>
    /// The base set for live calculations: it drops cancelled CFDI and those in states Conocido and
    /// ErrorDescarga.
    /// </summary>
    private IQueryable<CfdiDescargado> Vigentes(int empresaId) =>
        _db.Cfdis.AsNoTracking()
            .Where(c =>
                c.EmpresaId == empresaId &&
                !c.EsCancelado &&
                c.Estado != EstadoCfdi.Conocido &&
                c.Estado != EstadoCfdi.ErrorDescarga);

    /// <summary>
    /// Mes en que un pedimento impacta el IVA: el de la decisión de aplicación, si se eligió y
    /// es completo; el de la fecha del CFDI de lo contrario.
    /// </summary>
    public static (int Anio, int Mes) MesAplicacion(CfdiDescargado c, DecisionIvaPedimento? d) =>
        d?.AnioAplicacion is int a && d.MesAplicacion is int m
            ? (a, m)
            : (c.Fecha.Year, c.Fecha.Month);

    /// <summary>
    /// Pedimentos que impactan el mes según su mes de aplicación, con las decisiones de todos los
    /// candidatos.
    /// </summary>
    private async Task<(List<CfdiDescargado> Pedimentos, Dictionary<int, DecisionIvaPedimento> Decisiones)>
        PedimentosDelMesAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        var porMes = await PedimentosDelRangoAsync(empresaId, new DateTime(anio, mes, 1),
            new DateTime(anio, mes, 1), ct);
        return (porMes.Pedimentos.GetValueOrDefault((anio, mes)) ?? [], porMes.Decisiones);
    }

    /// <summary>
    /// <see cref="PedimentosDelMesAsync"/> para varios meses de una tacada: los emitidos en el rango
    /// más los movidos a él por su decisión, repartidos por mes de aplicación. Un mes sin pedimentos
    /// no aparece en el resultado; las decisiones van aparte, una por CFDI.
    /// </summary>
    private async Task<(Dictionary<(int Anio, int Mes), List<CfdiDescargado>> Pedimentos,
        Dictionary<int, DecisionIvaPedimento> Decisiones)>
        PedimentosDelRangoAsync(int empresaId, DateTime inicio, DateTime fin, CancellationToken ct)
    {
        // Pedimento dates are compared against the first day of the following month, so any time
        // on the last day still counts. For example, fin 2024-03-01 gives 2024-04-01.
        var finExclusivo = fin.AddMonths(1);
        // With MesesDeArrastre at 12 this is a running month number. March 2024 gives 2024*12+3 =
        // 24291 and February 2024 gives 24290, so ranges compare as plain integers. The decision
        // filter below and the per-month check use the same formula.
        int mesInicio = inicio.Year * MesesDeArrastre + inicio.Month;
        int mesFin = fin.Year * MesesDeArrastre + fin.Month;
        // Kept as a query and composed into the candidate query, so it runs in the database as a
        // subquery instead of as a separate load.
        var movidosAlRango = _db.DecisionesIvaPedimento
            .Where(d => d.AnioAplicacion != null && d.MesAplicacion != null &&
                        d.AnioAplicacion * MesesDeArrastre + d.MesAplicacion >= mesInicio &&
                        d.AnioAplicacion * MesesDeArrastre + d.MesAplicacion <= mesFin)
            .Select(d => d.CfdiId);
        // Candidates are pedimentos dated in the range plus those a decision moves into it. Some
        // dated in the range may have been moved out; they are dropped when distributed by month
        // of application.
        var candidatos = await Vigentes(empresaId)
            .Include(c => c.ConceptosPedimento)
            .Where(c => c.EsPedimento &&
                        ((c.Fecha >= inicio && c.Fecha < finExclusivo) ||
                         movidosAlRango.Contains(c.Id)))
            .AsSplitQuery()
            .ToListAsync(ct);

        var ids = candidatos.Select(c => c.Id).ToList();
        var decisiones = ids.Count == 0
            ? new Dictionary<int, DecisionIvaPedimento>()
            : await _db.DecisionesIvaPedimento.AsNoTracking()
                .Where(d => ids.Contains(d.CfdiId))
                .ToDictionaryAsync(d => d.CfdiId, ct);

        var porMes = new Dictionary<(int, int), List<CfdiDescargado>>();
        foreach (var c in candidatos)
        {
            var mesAplicacion = MesAplicacion(c, decisiones.GetValueOrDefault(c.Id));
            var key = mesAplicacion.Anio * MesesDeArrastre + mesAplicacion.Mes;
            // Drops candidates whose month of application falls outside the range, such as a
            // pedimento dated here that its decision moved to another month.
            if (key < mesInicio || key > mesFin)
                continue;
            if (!porMes.TryGetValue(mesAplicacion, out var lista))
                porMes[mesAplicacion] = lista = [];
            lista.Add(c);
        }
        return (porMes, decisiones);
    }

    /// <summary>Carga los crudos del mes desde la base.</summary>
    private async Task<DatosMesIva> CargarAsync(
        int empresaId, string rfc, int anio, int mes, CancellationToken ct,
        Dictionary<int, ConfiguracionIva>? configs = null)
    {
        var inicio = new DateTime(anio, mes, 1);
        var datos = await CargarRangoAsync(empresaId, rfc, inicio, inicio, ct, configs);
        // Always present, because the ensamble fills every month of the range.
        return datos[(anio, mes)];
    }

    /// <summary>
    /// Carga CFDI y pedimentos de varios meses con las consultas principales una sola vez,
    /// repartidos en memoria a cada mes. Las configuraciones por ejercicio se reutilizan de
    /// <paramref name="configs"/> y se guardan en él; sin él, una consulta por ejercicio.
    /// </summary>
    internal async Task<IReadOnlyDictionary<(int Anio, int Mes), DatosMesIva>> CargarRangoAsync(
        int empresaId, DateTime desde, DateTime hasta, CancellationToken ct,
        Dictionary<int, ConfiguracionIva>? configs = null)
    {
        var rfc = await RfcAsync(empresaId, ct);
        return await CargarRangoAsync(empresaId, rfc, desde, hasta, ct, configs);
    }

    /// <summary>
    /// La misma carga, con el RFC ya resuelto.
    /// </summary>
    internal async Task<IReadOnlyDictionary<(int Anio, int Mes), DatosMesIva>> CargarRangoAsync(
        int empresaId, string rfc, DateTime desde, DateTime hasta, CancellationToken ct,
        Dictionary<int, ConfiguracionIva>? configs = null)
    {
        var inicio = new DateTime(desde.Year, desde.Month, 1);
        var fin = new DateTime(hasta.Year, hasta.Month, 1);

        var cfdisRaw = await Vigentes(empresaId)
            .Include(c => c.Impuestos)
            .Include(c => c.Relaciones).ThenInclude(r => r.ImpuestosDR)
            .AsSplitQuery()
            .PorPeriodoFlujo(inicio, fin.AddMonths(1).AddDays(-1))
            .Where(c => c.TipoComprobante == "P" ||
                        ((c.TipoComprobante == "I" || c.TipoComprobante == "E") &&
                         (c.MetodoPago == null || c.MetodoPago != "PPD")))
            .ToListAsync(ct);

        // Pedimentos are dropped here because they are placed by month of application, not by
        // FechaFlujo.
        var cfdisPorMes = cfdisRaw
            .Where(c => !c.EsPedimento)
            .GroupBy(c => new { c.FechaFlujo().Year, c.FechaFlujo().Month })
            .ToDictionary(g => (g.Key.Year, g.Key.Month), g => g.ToList());

        var (pedimentosPorMesRango, decisionesPedimento) =
            await PedimentosDelRangoAsync(empresaId, inicio, fin, ct);

        return await EnsamblarMesesAsync(empresaId, rfc, inicio, fin,
            cfdisPorMes, pedimentosPorMesRango, decisionesPedimento, ct, configs);
    }

    /// <summary>
    /// El ensamble compartido por la carga del rango y por los cancelados: dados los CFDI y los
    /// pedimentos por mes, trae las facturas relacionadas, los pagos y notas de las PPD, las
    /// decisiones por CFDI y por pago y la configuración de cada ejercicio, y arma cada mes del
    /// rango.
    /// </summary>
    private async Task<IReadOnlyDictionary<(int Anio, int Mes), DatosMesIva>> EnsamblarMesesAsync(
        int empresaId, string rfc, DateTime inicio, DateTime fin,
        Dictionary<(int Anio, int Mes), List<CfdiDescargado>> cfdisPorMes,
        Dictionary<(int Anio, int Mes), List<CfdiDescargado>> pedimentosPorMes,
        Dictionary<int, DecisionIvaPedimento> decisionesPedimento, CancellationToken ct,
        Dictionary<int, ConfiguracionIva>? configs = null)
    {
        var todosLosCfdis = cfdisPorMes.Values.SelectMany(l => l).ToList();
        var uuids = UuidsDeFacturas(todosLosCfdis);

        // Se leen sin el filtro de periodo: una factura de otro mes aún puede ser la referencia
        // de un pago o una nota.
        var facturas = uuids.Count == 0
            ? []
            : await Vigentes(empresaId)
                .Include(c => c.Impuestos)
                .Where(c => uuids.Contains(c.Uuid))
                .ToListAsync(ct);
        // A UUID must be unique among the company's current CFDI, or ToDictionary throws.
        // Cancelled invoices are not found, and the per-month lookup below skips them.
        var facturaPorUuid = facturas.ToDictionary(f => f.Uuid);
        var ppd = facturas.Where(f => f.MetodoPago == "PPD").Select(f => f.Uuid).ToList();

        // Loaded once for every PPD invoice of the range and split per month below.
        var (reps, notas) = await RepsYNotasAsync(empresaId, ppd, ct);

        // Las decisiones de los CFDI del rango y de sus facturas, y en bloque las de sus pagos.
        var ids = todosLosCfdis.Select(c => c.Id).Concat(facturas.Select(f => f.Id)).Distinct().ToList();
        var pagoIds = todosLosCfdis.Where(c => c.TipoComprobante == "P").Select(c => c.Id).ToList();
        var decisiones = ids.Count == 0
            ? []
            : await _db.DecisionesIvaCfdi.AsNoTracking()
                .Where(x => ids.Contains(x.CfdiId)).ToListAsync(ct);
        var decisionesPago = pagoIds.Count == 0
            ? []
            : await _db.DecisionesIvaPago.AsNoTracking()
                .Where(x => pagoIds.Contains(x.CfdiId)).ToListAsync(ct);
        // Only one decision per CFDI is allowed; a second one for the same id throws here.
        var decisionPorCfdi = decisiones.ToDictionary(x => x.CfdiId);
        var decisionesPagoPorCfdi = decisionesPago
            .GroupBy(x => x.CfdiId).ToDictionary(g => g.Key, g => g.ToList());

        configs ??= new Dictionary<int, ConfiguracionIva>();
        var resultado = new Dictionary<(int Anio, int Mes), DatosMesIva>();
        // Every month from inicio to fin gets an entry, empty or not, so callers can index by
        // month without checking.
        for (var m = inicio; m <= fin; m = m.AddMonths(1))
        {
            var cfdis = cfdisPorMes.GetValueOrDefault((m.Year, m.Month)) ?? [];
            var facturasMes = UuidsDeFacturas(cfdis)
                .Where(facturaPorUuid.ContainsKey).Select(u => facturaPorUuid[u]).ToList();
            var ppdMes = facturasMes.Where(f => f.MetodoPago == "PPD").Select(f => f.Uuid).ToHashSet();

            // A payment belongs to the month if it pays a PPD invoice cited by the month's own
            // CFDI. The same payment can therefore land in several months.
            var repsMes = reps.Where(c => c.Relaciones.Any(r =>
                r.Origen == OrigenRelacion.Pago && ppdMes.Contains(r.UuidRelacionado))).ToList();
            var notasMes = notas.Where(c => c.Relaciones.Any(r =>
                r.Origen == OrigenRelacion.Relacionado &&
                r.TipoRelacion is "01" or "07" && ppdMes.Contains(r.UuidRelacionado))).ToList();

            var idsMes = cfdis.Select(c => c.Id)
                .Concat(facturasMes.Select(f => f.Id))
                .Where(decisionPorCfdi.ContainsKey)
                .Distinct().ToList();
            var decisionesMes = idsMes.ToDictionary(i => i, i => decisionPorCfdi[i]);
            // The key is payment, invoice and installment number; a repeated triple throws.
            var decisionesPagoMes = cfdis.Where(c => c.TipoComprobante == "P")
                .SelectMany(c => decisionesPagoPorCfdi.GetValueOrDefault(c.Id)
                    ?? new List<DecisionIvaPago>())
                .ToDictionary(x => (x.CfdiId, x.UuidRelacionado, x.NumParcialidad));

            // configs is shared across months and, when passed in, across calls, so each exercise
            // is read once.
            if (!configs.TryGetValue(m.Year, out var config))
                configs[m.Year] = config = await ConfiguracionAsync(empresaId, m.Year, ct);

            // Los pedimentos del mes y sus decisiones, traídos en bloque por PedimentosDelRangoAsync.
            var pedimentosMes = pedimentosPorMes.GetValueOrDefault((m.Year, m.Month)) ?? [];
            var decisionesPedimentoMes = pedimentosMes
                .Where(p => decisionesPedimento.ContainsKey(p.Id))
                .ToDictionary(p => p.Id, p => decisionesPedimento[p.Id]);

            resultado[(m.Year, m.Month)] = new DatosMesIva(
                rfc,
                cfdis,
                facturasMes.ToDictionary(f => f.Uuid),
                repsMes,
                notasMes,
                decisionesMes,
                decisionesPagoMes,
                config,
                pedimentosMes,
                decisionesPedimentoMes);
        }
        return resultado;
    }

    /// <summary>UUIDs de todas las facturas referenciadas por relaciones de pago o notas de crédito/débito.</summary>
    private static List<string> UuidsDeFacturas(IEnumerable<CfdiDescargado> cfdis) =>
        cfdis.SelectMany(c => c.Relaciones)
            .Where(r =>
                r.Origen == OrigenRelacion.Pago ||
                r.TipoRelacion is "01" or "07")
            .Select(r => r.UuidRelacionado)
            .Distinct()
            .ToList();

    private async Task<(List<CfdiDescargado> Reps, List<CfdiDescargado> Notas)> RepsYNotasAsync(
        int empresaId, List<string> ppd, CancellationToken ct)
    {
        // Without PPD invoices there are no payments or notes to look for.
        if (ppd.Count == 0)
            return ([], []);

        var reps = await Vigentes(empresaId)
            .Include(c => c.Relaciones)
            .Where(c =>
                c.TipoComprobante == "P" &&
                c.Relaciones.Any(r =>
                    r.Origen == OrigenRelacion.Pago &&
                    ppd.Contains(r.UuidRelacionado)))
            .ToListAsync(ct);

        var notas = await Vigentes(empresaId)
            .Include(c => c.Relaciones)
            .Where(c =>
                c.TipoComprobante == "E" &&
                c.Relaciones.Any(r =>
                    r.Origen == OrigenRelacion.Relacionado &&
                    (r.TipoRelacion == "01" || r.TipoRelacion == "07") &&
                    ppd.Contains(r.UuidRelacionado)))
            .ToListAsync(ct);

        return (reps, notas);
    }

    /// <summary>
    /// Enums are written by name, so renaming a member stops stored packages from reading back.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Lo que se guarda de un mes cerrado.</summary>
    private sealed record Paquete(ResultadoDeterminacion Resultado, List<NotaPpdAnalizada> NotasPpd);

    /// <summary>Saldo a favor y diferido que llegan a un mes, y si el arrastre quedó incompleto.</summary>
    private sealed record Arrastre(decimal Saldo, decimal Diferido, bool Incompleto);
}
