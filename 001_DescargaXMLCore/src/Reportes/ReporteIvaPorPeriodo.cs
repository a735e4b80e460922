using DescargaXML.Core.Dominio;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Impuestos.Iva;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Reporte de IVA por periodo: por empresa y año/mes, acumula las cifras de IVA de los renglones
/// generales de cada CFDI en el lado de emitidas o de recibidas (<see cref="LadoIva"/>).
/// <para>
/// El cálculo vive en <see cref="Calcular"/>, separado de la consulta a la base, para probarlo con datos
/// en memoria: <see cref="SeleccionarAsync"/> resuelve QUÉ renglones cuentan —los del período, por el
/// mes de cada uno— y <see cref="PasaFiltros"/> aplica los filtros del reporte.
/// </para>
/// </summary>
public sealed class ReporteIvaPorPeriodo
{
    private readonly AppDbContext _db;
    private readonly IMemoryCache? _cache;

    public ReporteIvaPorPeriodo(AppDbContext db, IMemoryCache? cache = null)
    {
        _db = db;
        _cache = cache;
    }

    /// <summary>
    /// La declaración de IVA por período de las empresas y las fechas que indica <paramref name="filtro"/>.
    /// </summary>
    /// <param name="considerarNotas">
    /// En falso, los renglones de notas (tipo Egreso) no entran a la selección del reporte.
    /// </param>
    /// <param name="incluirImportacion">
    /// Suma a cada mes el <see cref="IvaPorMes.ImportacionAcreditable"/> de su empresa.
    /// </param>
    /// <param name="ct">Cancelación.</param>
    public async Task<IReadOnlyList<IvaPorMes>> GenerarAsync(FiltroReporte filtro, CancellationToken ct,
        bool considerarNotas = true, bool incluirImportacion = false)
    {
        // CFDIs are not loaded, because Calcular reads only the rows.
        var filas = Calcular(await SeleccionarAsync(filtro, ct, considerarNotas, incluirCfdis: false));
        return incluirImportacion ? await AgregarImportacionAsync(filas, filtro, ct) : filas;
    }

    /// <summary>
    /// Le agrega la importación acreditable a las filas ya calculadas; los meses que solo tienen
    /// importación se agregan como filas nuevas.
    /// </summary>
    public async Task<IReadOnlyList<IvaPorMes>> AgregarImportacionAsync(IReadOnlyList<IvaPorMes> filas,
        FiltroReporte filtro, CancellationToken ct)
    {
        // An empty EmpresaIds means all companies, so their ids are listed explicitly for the
        // import query.
        var empresaIds = filtro.EmpresaIds.Count > 0
            ? filtro.EmpresaIds
            : await _db.Empresas.AsNoTracking().Select(e => e.Id).ToListAsync(ct);
        var importes = await new ServicioDeterminacionIva(_db, _cache)
            .ImportacionAcreditablePorMesAsync(empresaIds, filtro.FechaInicio, filtro.FechaFin, ct);
        // With no import amounts the rows are returned unchanged, keeping the
        // ImportacionAcreditable they already carry.
        if (importes.Count == 0) return filas;
        var enFilas = filas.Select(f => (f.EmpresaId, f.Anio, f.Mes)).ToHashSet();
        var resultado = filas.Select(f => f with { ImportacionAcreditable =
            importes.GetValueOrDefault((f.EmpresaId, f.Anio, f.Mes)) }).ToList();
        var solo = importes.Keys.Where(k => !enFilas.Contains(k)).ToList();
        if (solo.Count > 0)
        {
            var ids = solo.Select(k => k.EmpresaId).Distinct().ToList();
            var rfcs = await _db.Empresas.AsNoTracking().Where(e => ids.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => e.Rfc, ct);
            // Months that have only import tax get a row with empty sides, zero errors and the
            // import amount.
            resultado.AddRange(solo.Select(k => new IvaPorMes(k.EmpresaId, rfcs[k.EmpresaId], k.Anio, k.Mes,
                new(), new(), 0, importes[k])));
        }
        // New rows were appended at the end, so the list is reordered to the same company, year
        // and month order that Calcular produces.
        return resultado.OrderBy(f => f.EmpresaRfc).ThenBy(f => f.Anio).ThenBy(f => f.Mes).ToList();
    }

    /// <summary>Los renglones que cuentan, con las fechas y empresas del filtro aplicadas tal cual; y si
    /// <paramref name="incluirCfdis"/>, los CFDI de los renglones que suman.</summary>
    public async Task<SeleccionIva> SeleccionarAsync(FiltroReporte filtro, CancellationToken ct,
        bool considerarNotas = true, bool incluirCfdis = true)
    {
        var meses = new List<SeleccionIvaMes>();
        // Filtro vacío en formas de pago, usos CFDI o contrapartes: ninguno de los renglones lo cumple
        // y el período queda vacío.
        if (filtro.FormasPago.EsNinguna || filtro.UsosCfdi.EsNinguna || filtro.Contrapartes.EsNinguna)
            return new(meses);

        // One service instance serves every company in the loop.
        var servicio = new ServicioDeterminacionIva(_db, _cache);
        // Companies are ordered by RFC, so the months are collected in that order.
        var empresas = await (from e in _db.Empresas.AsNoTracking()
            where filtro.EmpresaIds.Count == 0 || filtro.EmpresaIds.Contains(e.Id)
            orderby e.Rfc select new { e.Id, e.Rfc }).ToListAsync(ct);
        foreach (var e in empresas)
        {
            // Una a una, no en paralelo: el servicio comparte el AppDbContext.
            var inicio = filtro.FechaInicio.Date;
            // This is an exclusive upper bound on the day after FechaFin, so rows at any hour of
            // the last day count. For example, FechaFin 31 Mar 15:00 gives a limit of 1 Apr 00:00.
            var limite = filtro.FechaFin.Date.AddDays(1);
            var renglones = await servicio.RenglonesAsync(e.Id, inicio, filtro.FechaFin, ct);
            foreach (var mes in renglones)
            {
                // Solo los renglones generales del período que pasan los filtros.
                var conCifras = mes.Renglones.Where(r => r.Renglon.Origen == OrigenRenglonIva.General
                    && r.Renglon.FechaFlujo >= inicio && r.Renglon.FechaFlujo < limite
                    && (considerarNotas || r.Renglon.Tipo != "E")
                    && PasaFiltros(r, filtro)).ToList();
                // Months with no qualifying rows produce no entry, and therefore no report row.
                if (conCifras.Count > 0) meses.Add(new(e.Id, e.Rfc, mes.Anio, mes.Mes, conCifras));
            }
        }

        if (!incluirCfdis) return new(meses);

        // Only CFDIs with at least one row that sums are loaded.
        var ids = meses.SelectMany(m => m.Renglones).Where(r => ClasificadorCifrasIva.Suma(r.Renglon)).Select(r => r.Renglon.CfdiId).ToHashSet();
        return new(meses, await CfdisAsync(filtro, ids, ct));
    }

    /// <summary>La lista de una cifra de IVA de un empresa-mes y un lado: los renglones vigentes del mes
    /// y los cancelados.</summary>
    public async Task<ListaCifraIva> ListaCifraAsync(FiltroReporte filtro, int empresaId, int anio, int mes,
        Impuestos.Iva.LadoIva lado, CifraIva cifra, bool considerarNotas, CancellationToken ct,
        SeleccionIva? seleccion = null,
        IReadOnlyDictionary<(int EmpresaId, int Anio, int Mes), IReadOnlyList<RenglonIvaCfdi>>? cancelados = null)
    {
        var filtroMes = MesDe(filtro, empresaId, anio, mes);
        // Reutilizar la selección amplia del período solo cuando realmente cubre el mes pedido.
        var reutilizar = seleccion is not null && CubreElMes(filtro, empresaId, anio, mes);
        // Without reuse, the month is reselected with its own narrowed filter. CFDIs are not
        // needed for the list.
        if (!reutilizar) seleccion = await SeleccionarAsync(filtroMes, ct, considerarNotas, incluirCfdis: false);

        var vigentes = seleccion!.Meses
            .Where(m => m.EmpresaId == empresaId && m.Anio == anio && m.Mes == mes)
            .SelectMany(m => m.Renglones)
            .Where(r => r.Renglon.Lado == lado).ToList();

        // Los cancelados los provee el llamador cuando ya los calculó para todo el período y el mes está
        // en la selección; si no, se rescatan solo para este mes.
        var porCancelacion = reutilizar && cancelados is not null
            && seleccion.Meses.Any(m => m.EmpresaId == empresaId && m.Anio == anio && m.Mes == mes)
            ? (cancelados.GetValueOrDefault((empresaId, anio, mes)) ?? Array.Empty<RenglonIvaCfdi>())
            : await CanceladosFiltradosAsync(empresaId, anio, mes, filtroMes, considerarNotas, ct);
        // Cancelled rows arrive for both sides, so they are narrowed to the requested side here,
        // just as the current rows were above. The caller's dictionary is used only when the month
        // has rows in the selection, because CanceladosAsync fills entries only for selection
        // months. A month absent there would otherwise lose its cancelled rows.
        return ArmadorListaCifra.Armar(cifra, vigentes, porCancelacion.Where(c => c.Renglon.Lado == lado).ToList());
    }

    /// <summary>¿El filtro del período cubre el mes completo de la celda y su empresa?</summary>
    private static bool CubreElMes(FiltroReporte filtro, int empresaId, int anio, int mes)
    {
        // An empty EmpresaIds means every company, so any company passes.
        if (filtro.EmpresaIds.Count > 0 && !filtro.EmpresaIds.Contains(empresaId)) return false;
        var iMes = new DateTime(anio, mes, 1);
        var fMes = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes));
        // The filter must cover the month from its first to its last day. For 2025-02, a filter
        // from 1 Feb to 28 Feb covers it, but one from 1 Feb to 27 Feb does not, and the month is
        // reselected.
        return filtro.FechaInicio.Date <= iMes && filtro.FechaFin.Date >= fMes;
    }

    /// <summary>Las celdas por cifra que traen algún renglón (vigente o cancelado) dentro de la selección
    /// del período.</summary>
    public async Task<IReadOnlySet<CeldaIva>> CeldasConRenglonesAsync(SeleccionIva seleccion,
        FiltroReporte filtro, bool considerarNotas, CancellationToken ct)
    {
        // Cancelled rows are fetched once for the whole selection and then reused by the overload.
        var cancelados = await CanceladosAsync(seleccion, filtro, considerarNotas, ct);
        return await CeldasConRenglonesAsync(seleccion, cancelados, ct);
    }

    /// <summary>Variante que recibe los cancelados ya calculados del período completo.</summary>
    public Task<IReadOnlySet<CeldaIva>> CeldasConRenglonesAsync(SeleccionIva seleccion,
        IReadOnlyDictionary<(int EmpresaId, int Anio, int Mes), IReadOnlyList<RenglonIvaCfdi>> cancelados,
        CancellationToken ct)
    {
        var con = new HashSet<CeldaIva>();
        foreach (var mes in seleccion.Meses)
        {
            var canceladosMes = cancelados.GetValueOrDefault((mes.EmpresaId, mes.Anio, mes.Mes))
                ?? Array.Empty<RenglonIvaCfdi>();
            // Cancelled rows also mark cells, and the set keeps each cell once even when several
            // rows share it.
            foreach (var r in mes.Renglones.Concat(canceladosMes))
                foreach (var cifra in ArmadorListaCifra.CifrasDe(r))
                    con.Add(new CeldaIva(mes.EmpresaId, mes.Anio, mes.Mes, r.Renglon.Lado, cifra));
        }
        // This is computed synchronously, and the returned task is already complete.
        return Task.FromResult<IReadOnlySet<CeldaIva>>(con);
    }

    /// <summary>Los renglones cancelados del período por empresa y mes, con el filtro reducido al mes de
    /// cada uno y los renglones de notas según <paramref name="considerarNotas"/>.</summary>
    /// <remarks>
    /// Se rescatan por empresa, del primer al último mes de la selección.
    /// </remarks>
    public async Task<IReadOnlyDictionary<(int EmpresaId, int Anio, int Mes), IReadOnlyList<RenglonIvaCfdi>>>
        CanceladosAsync(SeleccionIva seleccion, FiltroReporte filtro, bool considerarNotas, CancellationToken ct)
    {
        var resultado = new Dictionary<(int, int, int), IReadOnlyList<RenglonIvaCfdi>>();
        var servicio = new ServicioDeterminacionIva(_db, _cache);
        foreach (var empresa in seleccion.Meses.GroupBy(m => m.EmpresaId))
        {
            var inicio = empresa.Min(m => new DateTime(m.Anio, m.Mes, 1));
            // Both bounds are first days of a month. Selection months Jan and Mar give 1 Jan and 1
            // Mar. Only months present in the selection are kept below, so a fetched month in
            // between is dropped.
            var limite = empresa.Max(m => new DateTime(m.Anio, m.Mes, 1));
            var porMes = await servicio.CanceladosPorMesAsync(empresa.Key, inicio, limite, ct);
            foreach (var mes in empresa)
                if (porMes.TryGetValue((mes.Anio, mes.Mes), out var cfdis))
                {
                    var filtroMes = MesDe(filtro, mes.EmpresaId, mes.Anio, mes.Mes);
                    resultado[(mes.EmpresaId, mes.Anio, mes.Mes)] = cfdis
                        .Where(c => (considerarNotas || c.Renglon.Tipo != "E")
                                    && PasaFiltros(c, filtroMes)).ToList();
                }
        }
        return resultado;
    }

    /// <summary>
    /// This narrows the filter to one company and the whole calendar month, keeping the payment,
    /// usage and counterpart filters. For example, 2024 and 2 give 1 Feb to 29 Feb 2024.
    /// </summary>
    private static FiltroReporte MesDe(FiltroReporte filtro, int empresaId, int anio, int mes)
        => filtro with { EmpresaIds = [empresaId],
            FechaInicio = new DateTime(anio, mes, 1), FechaFin = new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes)) };

    /// <summary>Los cancelados de un empresa-mes, con las mismas reglas de considerar notas y filtros del
    /// detalle, rescatados SOLO para esa empresa y ese mes.</summary>
    private async Task<IReadOnlyList<RenglonIvaCfdi>> CanceladosFiltradosAsync(int empresaId, int anio, int mes,
        FiltroReporte filtro, bool considerarNotas, CancellationToken ct)
    {
        var cancelados = await new ServicioDeterminacionIva(_db, _cache)
            .CanceladosDelMesAsync(empresaId, anio, mes, ct);
        return cancelados.Where(c => (considerarNotas || c.Renglon.Tipo != "E")
                                     && PasaFiltros(c, filtro)).ToList();
    }

    /// <summary>Si un renglón pasa los filtros de forma de pago, usos CFDI y contrapartes: la forma de pago
    /// y la contraparte del renglón, y el uso del CFDI con el filtro de usos de su lado.</summary>
    public static bool PasaFiltros(RenglonIvaCfdi r, FiltroReporte f)
        => f.FormasPago.Coincide(r.Renglon.FormaPago)
           && f.Contrapartes.Coincide(r.Renglon.Contraparte)
           && (r.Renglon.Lado == Impuestos.Iva.LadoIva.Emitido ? f.UsosCfdi.Emitidas : f.UsosCfdi.Recibidas).Coincide(r.UsoCfdi);

    private async Task<IReadOnlyList<CfdiDescargado>> CfdisAsync(FiltroReporte filtro,
        HashSet<int> ids, CancellationToken ct)
    {
        // With no ids there is nothing to load and the query is skipped.
        if (ids.Count == 0) return [];
        // The id set is applied in memory after the query. A CFDI whose id is in ids but fails the
        // period, company, state or type conditions is not returned.
        var cfdis = (await _db.Cfdis.Include(c => c.Impuestos).AsSplitQuery().AsNoTracking()
                .PorPeriodoFlujo(filtro.FechaInicio, filtro.FechaFin)
                .PorEmpresas(filtro.EmpresaIds)
                .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga
                         && !c.EsCancelado)
                .Where(c => c.TipoComprobante == "P"
                         || ((c.TipoComprobante == "I"
                              || c.TipoComprobante == "E")
                             && (c.MetodoPago == null || c.MetodoPago != "PPD")))
                .ToListAsync(ct))
            .Where(c => ids.Contains(c.Id)).ToList();
        // This must run before the ordering, which reads c.Empresa.Rfc, and the query above does
        // not include Empresa.
        await EmpresasLigeras.AsignarAsync(_db, cfdis, ct);
        return cfdis.OrderBy(c => c.Empresa.Rfc).ThenBy(c => c.FechaFlujo()).ThenBy(c => c.Uuid).ToList();
    }

    /// <summary>El reporte a partir de la selección ya hecha. Función estática y sin el contexto: la
    /// prueban con datos armados en memoria.</summary>
    public static IReadOnlyList<IvaPorMes> Calcular(SeleccionIva seleccion)
    {
        var filas = new List<IvaPorMes>();
        foreach (var mes in seleccion.Meses)
        {
            // Una sola pasada: cada renglón que suma se acumula en su lado.
            var renglones = mes.Renglones.Where(r => ClasificadorCifrasIva.Suma(r.Renglon)).ToList();
            // Each month starts with fresh totals for both sides.
            var emitidas = new LadoIva();
            var recibidas = new LadoIva();
            foreach (var r in renglones)
                Acumular(r.Renglon.Lado == Impuestos.Iva.LadoIva.Emitido ? emitidas : recibidas, r.Renglon);
            // El ISR retenido y el IEPS se suman una sola vez por CFDI, como en las listas por cifra.
            foreach (var c in ArmadorListaCifra.CfdisQueSuman(renglones))
            {
                var lado = c.Renglon.Lado == Impuestos.Iva.LadoIva.Emitido ? emitidas : recibidas;
                lado.IepsNeto += c.Ieps;
                lado.IsrRetenido += c.IsrRetenido;
            }
            // Los CFDI sin tipo de cambio se cuentan una sola vez, por CFDI.
            var conErrores = mes.Renglones.Where(r => r.Renglon.Incluir && r.Renglon.SinTipoCambio
                                                      && r.Renglon.Origen == OrigenRenglonIva.General)
                .Select(r => r.Renglon.CfdiId).Distinct().Count();
            filas.Add(new IvaPorMes(mes.EmpresaId, mes.EmpresaRfc, mes.Anio, mes.Mes,
                emitidas, recibidas, conErrores, ImportacionAcreditable: 0m));
        }
        // Rows are ordered by company RFC, then year, then month.
        return filas.OrderBy(f => f.EmpresaRfc).ThenBy(f => f.Anio).ThenBy(f => f.Mes).ToList();
    }

    /// <summary>El IVA y las bases de un renglón, cifra por cifra, al lado que le toca.</summary>
    private static void Acumular(LadoIva lado, RenglonIva r)
    {
        // Each figure is looked up separately for the same row and added to its own total.
        decimal I(CifraIva c) => ClasificadorCifrasIva.Importe(r, c);
        lado.Iva16 += I(CifraIva.Iva16);
        lado.Iva8 += I(CifraIva.Iva8);
        lado.IvaOtrasTasas += I(CifraIva.IvaOtras);
        lado.IvaNotasCredito += I(CifraIva.IvaNotas);
        lado.IvaPagos += I(CifraIva.IvaPagos);
        lado.IvaRetenido += I(CifraIva.IvaRetenido);
        lado.Base16 += I(CifraIva.Base16);
        lado.Base8 += I(CifraIva.Base8);
        lado.BaseOtrasTasas += I(CifraIva.BaseOtras);
        lado.BaseTasa0 += I(CifraIva.Base0);
        lado.BaseExenta += I(CifraIva.BaseExenta);
        lado.BaseNotasCredito += I(CifraIva.BaseNotas);
    }
}
