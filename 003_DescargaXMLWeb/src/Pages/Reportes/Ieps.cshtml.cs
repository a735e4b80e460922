/*
 * Builds the IEPS concept review report. It adds its own query filters (only-errors flag, review
 * states and a single UUID) to the base page's date, company and counterparty filters, packs them
 * into ParametrosRevisionIeps and asks ReporteRevisionIeps for the result. The page handler loads
 * the companies first and queries only when FiltrosValidos passes. Otherwise Resultado stays
 * Vacio, so the cards and summary still render. The Excel and PDF handlers regenerate the result
 * with the same parameters and add a subtitle that spells out the active filters.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Ieps;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>Revisión de conceptos con IEPS factor u opcional (S38).</summary>
public class IepsModel : PaginaReporteBase
{
    private readonly ReporteRevisionIeps _reporte;

    public IepsModel(AppDbContext db, ReporteRevisionIeps reporte) : base(db)
        => _reporte = reporte;

    /// <summary>
    /// Declares RfcContraparte as the optional filter this page exposes through the base page.
    /// </summary>
    public override FiltrosDisponibles Disponibles => FiltrosDisponibles.RfcContraparte;

    /// <summary>Solo los conceptos con observaciones. Predeterminado Sí.</summary>
    [BindProperty(SupportsGet = true)]
    public bool SoloErrores { get; set; } = true;

    /// <summary>Estados de revisión por los que se filtran los conceptos. Vacío = todos.</summary>
    [BindProperty(SupportsGet = true)]
    public List<EstadoRevisionIeps> Estados { get; set; } = new();

    /// <summary>UUID de un CFDI concreto; vacío abarca todos.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Uuid { get; set; }

    public override string RutaPagina => "/Reportes/Ieps";

    /// <summary>Identifica en el resumen el filtro propio del reporte.</summary>
    protected override IReadOnlyList<FiltroPropio> FiltrosPropios => new List<FiltroPropio>
    {
        new($"SoloErrores={SoloErrores}", SoloErrores ? null : "Incluye correctos"),
        new(string.Join("&", Estados.Distinct().Select(e => $"Estados={e}")),
            Estados.Count == 0 ? null : "Estado: " + string.Join(", ", Estados.Distinct().Select(NombresRevisionIeps.Estado))),
        new(string.IsNullOrWhiteSpace(Uuid) ? "" : $"Uuid={Uri.EscapeDataString(Uuid.Trim())}",
            string.IsNullOrWhiteSpace(Uuid) ? null : "Un solo CFDI")
    };

    /// <summary>Consulta que deshace los filtros opcionales para dejar solo las fechas.</summary>
    public string VerTodosQuery =>
        "Filtrado=true" + string.Concat(EmpresaIds.Select(i => $"&EmpresaIds={i}"));

    /// <summary>
    /// Starts as Vacio so that TarjetasIeps.Armar and the summary always receive a result, even
    /// when invalid filters skip the query.
    /// </summary>
    public ResultadoRevisionIeps Resultado { get; private set; } = ResultadoRevisionIeps.Vacio;
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);
        if (FiltrosValidos())
        {
            Resultado = await _reporte.GenerarAsync(Parametros(), ct);
        }
        Tarjetas = TarjetasIeps.Armar(Resultado);
        // The summary treats the report as having data when either the emitted or the received
        // totals count at least one item.
        ComponerResumen(Resultado.Emitidas.Totales.Cuantos > 0 || Resultado.Recibidas.Totales.Cuantos > 0);
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }
        var (resultado, subtitulo) = await ResultadoParaExportarAsync(ct);
        // Excel always gets three sheets, Emitidas, Recibidas and Conceptos, even when the
        // concepts sheet is empty.
        var hojas = new List<(string, TablaPdf)>
        {
            ("Emitidas", TablasPdfIeps.Seccion(resultado.Emitidas, "Revisión de IEPS — Emitidas", subtitulo)),
            ("Recibidas", TablasPdfIeps.Seccion(resultado.Recibidas, "Revisión de IEPS — Recibidas", subtitulo)),
            ("Conceptos", TablasPdfIeps.Conceptos(resultado, subtitulo))
        };
        return ArchivoExcel(GeneradorExcelReporte.GenerarHojas(hojas),
            $"ieps-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.xlsx");
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }
        var (resultado, subtitulo) = await ResultadoParaExportarAsync(ct);
        var tablas = new List<TablaPdf>
        {
            TablasPdfIeps.Seccion(resultado.Emitidas, "Revisión de IEPS — Emitidas", subtitulo),
            TablasPdfIeps.Seccion(resultado.Recibidas, "Revisión de IEPS — Recibidas", subtitulo)
        };
        // The PDF includes the concepts table only when some row in either section has concepts.
        // If every row in both sections has zero concepts, the PDF has just the two section
        // tables.
        if ((resultado.Emitidas.Renglones.Concat(resultado.Recibidas.Renglones)).Any(x => x.Conceptos.Count > 0))
        {
            tablas.Add(TablasPdfIeps.Conceptos(resultado, subtitulo));
        }
        var pdf = GeneradorPdfReporte.Generar([.. tablas]);
        return File(pdf, "application/pdf", $"ieps-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.pdf");
    }

    private ParametrosRevisionIeps Parametros()
    {
        var f = Filtro();
        // Duplicate states are removed, and an empty list becomes null, which
        // ParametrosRevisionIeps receives as no state restriction.
        IReadOnlyCollection<EstadoRevisionIeps>? estados =
            Estados.Count > 0 ? Estados.Distinct().ToList() : null;
        // A blank UUID becomes null. Any other value is trimmed, so surrounding spaces in the
        // query string do not change the lookup.
        var uuid = string.IsNullOrWhiteSpace(Uuid) ? null : Uuid.Trim();
        return new ParametrosRevisionIeps(f.EmpresaIds, f.FechaInicio, f.FechaFin, f.Contrapartes,
            SoloErrores, estados, uuid);
    }

    private async Task<(ResultadoRevisionIeps Resultado, string Subtitulo)> ResultadoParaExportarAsync(CancellationToken ct)
    {
        var parametros = Parametros();
        var resultado = await _reporte.GenerarAsync(parametros, ct);
        var subtitulo = await SubtituloPdfAsync(ct);
        // A UUID replaces the other filter text in the subtitle. For example, with SoloErrores
        // true, no states and no UUID, " · Solo errores" is appended. With a UUID, only " · Uuid:
        // …" is appended, whatever SoloErrores and Estados hold.
        if (string.IsNullOrWhiteSpace(Uuid))
        {
            subtitulo += SoloErrores ? " · Solo errores" : " · Incluye correctos";
            if (Estados.Count > 0)
            {
                subtitulo += " · Estados: " + string.Join(", ", Estados.Distinct().Select(NombresRevisionIeps.Estado));
            }
        }
        else
        {
            subtitulo += " · Uuid: " + Uuid.Trim();
        }
        return (resultado, subtitulo);
    }
}
