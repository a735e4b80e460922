/*
 * Runs the contabilización report for the filters held by the base page, then either renders one
 * page of rows with summary cards or returns the full result as a PDF or Excel download. Every
 * handler checks FiltrosValidos before calling GenerarAsync with Filtro().
 */
using System.Linq;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Reportes;

public class ContabilizacionModel : PaginaReporteBase
{
    private readonly ReporteContabilizacion _reporte;
    public const int TamanoPagina = 100;

    /// <summary>
    /// Empty default so the view and ComponerResumen can still read Resultado when the filters are
    /// invalid and no report was generated.
    /// </summary>
    public ResultadoContabilizacion Resultado { get; private set; } =
        new([], [], [], null, null);

    [BindProperty(SupportsGet = true)]
    public int Pagina { get; set; } = 1;

    public IReadOnlyList<FilaContabilizacion> FilasPagina { get; private set; } = [];
    public int TotalPaginas { get; private set; } = 1;
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    public ContabilizacionModel(AppDbContext db, ReporteContabilizacion reporte)
        : base(db) => _reporte = reporte;

    public override FiltrosDisponibles Disponibles =>
        FiltrosDisponibles.MetodoPago | FiltrosDisponibles.FormaPago
        | FiltrosDisponibles.TipoComprobante | FiltrosDisponibles.RfcContraparte
        | FiltrosDisponibles.Estatus | FiltrosDisponibles.Contabilizado
        | FiltrosDisponibles.UsoCfdi;

    public override string RutaPagina => "/Reportes/Contabilizacion";

    /// <summary>
    /// Drops PdfQuery when it is empty so the URL never starts with "&amp;"; with an empty PdfQuery
    /// and page 3 the result is "?Pagina=3".
    /// </summary>
    public string UrlPagina(int pagina) =>
        "?" + string.Join("&", new[] { PdfQuery, $"Pagina={pagina}" }.Where(x => x.Length > 0));

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        if (FiltrosValidos())
        {
            Resultado = await _reporte.GenerarAsync(Filtro(), ct);
            // Ceiling division: 250 rows give (250 + 99) / 100 = 3 pages, and zero rows still
            // yield one page.
            TotalPaginas = Math.Max(1, (Resultado.Filas.Count + TamanoPagina - 1) / TamanoPagina);
            // Clamped only after the total is known, so a page number out of range in the query
            // string lands on the first or last page instead of an empty slice.
            Pagina = Math.Clamp(Pagina, 1, TotalPaginas);
            FilasPagina = Resultado.Filas.Skip((Pagina - 1) * TamanoPagina).Take(TamanoPagina).ToList();
            Tarjetas = TarjetasContabilizacion.Armar(
                Resultado.Resumen, RutaPagina + "?" + ConsultaSin(OmitirFiltro.Contabilizado, null) + "&Contabilizado=No");
        }
        ComponerResumen(Resultado.Filas.Count > 0);
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        if (!FiltrosValidos()) return FiltrosInvalidos();
        var resultado = await _reporte.GenerarAsync(Filtro(), ct);
        // Exports run the report again and include every row, not just the displayed page.
        var tabla = TablasPdfReportes.ContabilizacionDetalle(resultado, await SubtituloPdfAsync(ct));
        var bytes = GeneradorPdfReporte.Generar(tabla);
        return File(bytes, "application/pdf", $"contabilizacion-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.pdf");
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        if (!FiltrosValidos()) return FiltrosInvalidos();
        var resultado = await _reporte.GenerarAsync(Filtro(), ct);
        // Excel builds on the summary table rather than the detail one, and also receives the raw
        // rows.
        var tabla = TablasPdfReportes.Contabilizacion(resultado, await SubtituloPdfAsync(ct));
        var bytes = GeneradorExcelContabilizacion.Generar(tabla, resultado.Filas);
        return ArchivoExcel(bytes, $"contabilizacion-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.xlsx");
    }
}
