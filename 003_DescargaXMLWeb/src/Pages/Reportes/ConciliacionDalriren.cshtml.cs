/*
 * Runs the conciliation report for the filters of the shared report page, as an HTML page, a PDF
 * or an Excel workbook. OnGetAsync fills Filas and the summary cards only when the filters
 * validate; otherwise both stay empty and the summary is composed with no results. The PDF goes
 * through ConstruirTablaPdfAsync. The Excel export selects the CFDIs once and derives both the
 * summary table and a per-CFDI detail sheet from that same selection. ConsultaUrl turns filter
 * values into query strings for links back to report pages.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Reportes;

public class ConciliacionDalrirenModel : PaginaReporteBase
{
    private readonly ReporteConciliacionDalriren _reporte;

    public IReadOnlyList<ConciliacionPorEmpresa> Filas { get; private set; } = [];

    /// <summary>Tarjetas del resumen: uno o más indicadores por empresa.</summary>
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    public ConciliacionDalrirenModel(AppDbContext db, ReporteConciliacionDalriren reporte) : base(db)
    {
        _reporte = reporte;
    }

    public override FiltrosDisponibles Disponibles => FiltrosDisponibles.Todos;

    public override string RutaPagina => "/Reportes/ConciliacionDalriren";

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);

        if (FiltrosValidos())
        {
            // Cards are derived from the same rows, so they are set only when a report was
            // generated.
            Filas = await _reporte.GenerarAsync(Filtro(), ct);
            Tarjetas = TarjetasConciliacion.Armar(Filas);
        }

        // Passes whether any rows exist, so the summary can tell an empty result apart.
        ComponerResumen(Filas.Count > 0);
    }

    /// <summary>
    /// Construye la tabla PDF del reporte con el filtro actual.
    /// </summary>
    public async Task<TablaPdf> ConstruirTablaPdfAsync(CancellationToken ct)
    {
        // Queries the report again with the current filter rather than reusing Filas.
        var filas = await _reporte.GenerarAsync(Filtro(), ct);
        var subtitulo = await SubtituloPdfAsync(ct);
        return TablasPdfReportes.Conciliacion(filas, subtitulo);
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
            return FiltrosInvalidos();

        var tabla = await ConstruirTablaPdfAsync(ct);
        var bytes = GeneradorPdfReporte.Generar(tabla);
        // The file name carries the start and end dates as yyyyMMdd.
        return File(bytes, "application/pdf", "reporte-conciliacion-add-" + FechaInicio.ToString("yyyyMMdd") + "-" + FechaFin.ToString("yyyyMMdd") + ".pdf");
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
            return FiltrosInvalidos();

        // Selects the CFDIs and computes rows with the static Calcular, so the summary table and
        // the detail rows come from one selection.
        var seleccion = await _reporte.SeleccionarAsync(Filtro(), ct);
        var filas = ReporteConciliacionDalriren.Calcular(seleccion);
        var tabla = TablasPdfReportes.Conciliacion(filas, await SubtituloPdfAsync(ct));
        // One detail row per selected CFDI, with the two optional arguments left null.
        var detalle = seleccion.Select(c => DetalleCfdiExcel.Crear(c, null, null)).ToList();
        return ArchivoExcel(
            GeneradorExcelReporte.Generar(tabla, detalle, false),
            "reporte-conciliacion-add-" + FechaInicio.ToString("yyyyMMdd") + "-" + FechaFin.ToString("yyyyMMdd") + ".xlsx");
    }
}

public static class ConsultaUrl
{
    /// <summary>
    /// Base query: Filtrado=true, each distinct company id, and both dates as yyyy-MM-dd. All are
    /// formatted with the invariant culture, so the output does not depend on the server culture.
    /// The rfc is escaped but not trimmed.
    /// </summary>
    public static string Query(IEnumerable<int> empresaIds, DateTime inicio, DateTime fin, string rfc = null)
    {
        var partes = new List<string> { "Filtrado=true" };
        partes.AddRange(empresaIds.Distinct().Select(id => "EmpresaIds=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        partes.Add("FechaInicio=" + inicio.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        partes.Add("FechaFin=" + fin.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(rfc))
            partes.Add("Rfc=" + Uri.EscapeDataString(rfc));

        return string.Join("&", partes);
    }

    public static string Query(FiltroReporte f, string rfc = null)
    {
        // The basic part comes first, then the advanced filters. No free-text contraparte is
        // passed, so the counterparty lists are always used.
        var partes = new List<string> { Query(f.EmpresaIds, f.FechaInicio, f.FechaFin, rfc) };
        partes.AddRange(Avanzados(
            f.MetodoPago, f.FormasPago, f.TiposComprobante,
            f.Contrapartes, f.Estatus,
            contabilizado: f.Contabilizado, usos: f.UsosCfdi));
        return string.Join("&", partes);
    }

    /// <summary>
    /// Returns parameters without separators so callers can join them with "&amp;". Lists go
    /// through SeleccionListaWeb under include/exclude names.
    /// </summary>
    public static List<string> Avanzados(
        string? metodo,
        SeleccionLista? formas,
        SeleccionLista? tipos,
        SeleccionLista? contrapartes,
        EstatusCfdiFiltro estatus,
        ContabilizadoFiltro contabilizado = ContabilizadoFiltro.Todos,
        UsosPorSentido? usos = null,
        string? contraparte = null)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(metodo))
            partes.Add("MetodoPago=" + Uri.EscapeDataString(metodo));
        partes.AddRange(SeleccionListaWeb.Parametros("FormasPago", "FormasPagoExcluidas", formas));
        // A null usos is treated as all.
        partes.AddRange(SeleccionListaWeb.ParametrosUsos(usos ?? UsosPorSentido.Todas));
        partes.AddRange(SeleccionListaWeb.Parametros("TiposComprobante", "TiposComprobanteExcluidos", tipos));
        // A non-blank contraparte replaces the counterparty lists, mirroring ParametrosContraparte
        // on the aging page.
        partes.AddRange(ContraparteFiltro.Hay(contraparte)
            ? new[] { "Contraparte=" + Uri.EscapeDataString(contraparte!.Trim()) }
            : SeleccionListaWeb.Parametros("Contrapartes", "ContrapartesExcluidas", contrapartes));
        partes.Add($"Estatus={estatus}");
        if (contabilizado != ContabilizadoFiltro.Todos)
            partes.Add($"Contabilizado={contabilizado}");

        return partes;
    }
}
