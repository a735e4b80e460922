/*
 * Builds the monthly income and expense report. The page handler queries only when the filters are
 * valid. It sums the per-month count of invoices that could not be converted to the report
 * currency and builds the cards from the rows and that total. The PDF handler rebuilds the rows on
 * request through ConstruirTablaPdfAsync. The Excel handler selects the CFDI once, computes the
 * monthly table from that selection with the static Calcular and lists the same CFDI as detail
 * rows.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Ingresos y egresos por mes del periodo filtrado. La tabla se arma solo cuando los filtros
/// son válidos.
/// </summary>
public class IngresosEgresosModel : PaginaReporteBase
{
    private readonly ReporteIngresosEgresos _reporte;

    public IngresosEgresosModel(AppDbContext db, ReporteIngresosEgresos reporte) : base(db)
        => _reporte = reporte;

    public override FiltrosDisponibles Disponibles => FiltrosDisponibles.Todos;

    public IReadOnlyList<IngresoEgresoPorMes> Filas { get; private set; } = [];
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    /// <summary>Facturas omitidas por no poderse expresar en la moneda del reporte.</summary>
    public int SinTipoCambio { get; private set; }

    public override string RutaPagina => "/Reportes/IngresosEgresos";

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        if (FiltrosValidos())
        {
            Filas = await _reporte.GenerarAsync(Filtro(), ct);
            // Adds up each month's omitted invoices, e.g. months with 2, 0 and 3 give
            // SinTipoCambio = 5.
            SinTipoCambio = Filas.Sum(f => f.SinTipoCambio);
            Tarjetas = TarjetasIngresosEgresos.Armar(Filas, SinTipoCambio);
        }
        // With invalid filters Filas stays empty, so the summary is composed as having no data.
        ComponerResumen(Filas.Count > 0);
    }

    /// <summary>
    /// La tabla del PDF se arma con una consulta abierta al momento de pedirlo, no en la
    /// página principal.
    /// </summary>
    public async Task<TablaPdf> ConstruirTablaPdfAsync(CancellationToken ct)
    {
        var filas = await _reporte.GenerarAsync(Filtro(), ct);
        var subtitulo = await SubtituloPdfAsync(ct);
        return TablasPdfReportes.IngresosEgresos(filas, subtitulo);
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }
        // The table is queried again here with the current filter rather than reusing page state.
        var tabla = await ConstruirTablaPdfAsync(ct);
        var pdf = GeneradorPdfReporte.Generar(tabla);
        return File(pdf, "application/pdf",
            $"reporte-ingresos-egresos-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.pdf");
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }
        // The single selection feeds both the monthly table and the detail rows, so the totals and
        // the listed CFDI come from the same set.
        var seleccion = await _reporte.SeleccionarAsync(Filtro(), ct);
        var calculado = ReporteIngresosEgresos.Calcular(seleccion);
        var subtitulo = await SubtituloPdfAsync(ct);
        var tabla = TablasPdfReportes.IngresosEgresos(calculado, subtitulo);
        var detalle = seleccion
            .Select(c => DetalleCfdiExcel.Crear(c, fecha: c.FechaFlujo()))
            .ToList();
        var archivo = GeneradorExcelReporte.Generar(tabla, detalle);
        return ArchivoExcel(archivo,
            $"reporte-ingresos-egresos-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.xlsx");
    }
}
