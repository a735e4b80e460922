/*
 * Razor page model for the advance-payment report on issued and received documents. The GET
 * handler applies a default start date, loads companies, and calls ReporteAnticipos only when the
 * filters validate. It then builds the summary cards and the summary state from that result. The
 * Excel and PDF handlers repeat the default-date and validation steps, then share TablasAsync to
 * regenerate the result and build the tables. The page's own filters are bound from the query
 * string, and FiltrosPropios writes them back as query fragments with optional labels.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes.Anticipos;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Reportes;

public sealed record CadenaAnticipoVista(AnticipoEstadoCuenta Anticipo, bool ConDetalle);

/// <summary>Reporte de anticipos emitidos y recibidos.</summary>
public class AnticiposModel(AppDbContext db, ReporteAnticipos reporte) : PaginaReporteBase(db)
{
    private readonly ReporteAnticipos _reporte = reporte;

    [BindProperty(SupportsGet = true)]
    public bool SoloPendientes { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public List<EstadoAnticipo> Estados { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public string? Uuid { get; set; }

    public ResultadoAnticipos Resultado { get; private set; } = ResultadoAnticipos.Vacio;

    /// <summary>Tarjetas arriba de la tabla: totales y contadores accionables.</summary>
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    public override FiltrosDisponibles Disponibles => FiltrosDisponibles.RfcContraparte;
    public override string RutaPagina => "/Reportes/Anticipos";

    /// <summary>
    /// Each entry pairs a query fragment with a label that is null when the filter is at its
    /// default; for example, Estados [A, B] yields "Estados=A&amp;Estados=B", and a blank Uuid
    /// yields an empty fragment.
    /// </summary>
    protected override IReadOnlyList<FiltroPropio> FiltrosPropios =>
    [
        new(
            $"SoloPendientes={SoloPendientes}",
            SoloPendientes ? null : "Incluye cerrados"),
        new(
            string.Join("&", Estados.Select(e => $"Estados={e}")),
            Estados.Count == 0
                ? null
                : "Estado: " + string.Join(", ", Estados.Select(NombresAnticipo.Estado))),
        new(
            string.IsNullOrWhiteSpace(Uuid) ? "" : "Uuid=" + Uri.EscapeDataString(Uuid),
            string.IsNullOrWhiteSpace(Uuid) ? null : "Un solo anticipo")
    ];

    /// <summary>
    /// Keeps only the company selection, dropping dates and this page's filters; EmpresaIds [3, 7]
    /// gives "Filtrado=true&amp;EmpresaIds=3&amp;EmpresaIds=7".
    /// </summary>
    public string VerTodosQuery =>
        "Filtrado=true" + string.Concat(EmpresaIds.Select(i => $"&EmpresaIds={i}"));

    public async Task OnGetAsync(CancellationToken ct)
    {
        AplicarInicioPorOmision();
        await CargarEmpresasAsync(ct);
        // With invalid filters, Resultado stays ResultadoAnticipos.Vacio, so the cards and summary
        // are built from an empty result.
        if (FiltrosValidos())
        {
            Resultado = await _reporte.GenerarAsync(Parametros(), ct);
        }
        Tarjetas = DescargaXML.Web.Pages.Reportes.Tarjetas.TarjetasAnticipos.Armar(Resultado);
        // The summary counts as having data if any of the four lists, advances or documents
        // without an advance on either side, is non-empty.
        ComponerResumen(Resultado.Emitidas.Anticipos.Count > 0 || Resultado.Recibidas.Anticipos.Count > 0
                        || Resultado.Emitidas.SinAnticipo.Count > 0 || Resultado.Recibidas.SinAnticipo.Count > 0);
    }

    // Sin fecha de inicio explícita, el reporte parte del 1 de enero del año anterior.
    private void AplicarInicioPorOmision()
    {
        // This overwrites any bound FechaInicio unless the request is filtered and explicitly
        // carries FechaInicio.
        if (!Filtrado || !Request.Query.ContainsKey("FechaInicio"))
        {
            FechaInicio = new DateTime(DateTime.Today.Year - 1, 1, 1);
        }
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        // This must run before FiltrosValidos and Parametros, because both read FechaInicio.
        AplicarInicioPorOmision();
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }
        // The Excel export skips document detail and adds a Movimientos sheet that the PDF lacks;
        // the "Sin anticipo" sheet appears only when SinAnticipo returns a table.
        var (emitidas, recibidas, resultado, sub) = await TablasAsync(ct, conDocumentos: false);
        List<(string, TablaPdf)> hojas =
        [
            ("Emitidas", emitidas),
            ("Recibidas", recibidas),
            ("Movimientos", TablasPdfAnticipos.Movimientos(resultado, sub))
        ];
        if (TablasPdfAnticipos.SinAnticipo(resultado, sub) is { } sin)
        {
            hojas.Add(("Sin anticipo", sin));
        }
        return ArchivoExcel(
            GeneradorExcelReporte.GenerarHojas(hojas),
            $"anticipos-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.xlsx");
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        AplicarInicioPorOmision();
        if (!FiltrosValidos())
        {
            return FiltrosInvalidos();
        }
        var (emitidas, recibidas, resultado, sub) = await TablasAsync(ct, conDocumentos: true);
        List<TablaPdf> tablas = [emitidas, recibidas];
        TablaPdf? sin = TablasPdfAnticipos.SinAnticipo(resultado, sub);
        if (sin != null)
        {
            tablas.Add(sin);
        }
        var pdf = GeneradorPdfReporte.Generar(tablas.ToArray());
        return File(pdf, "application/pdf", $"anticipos-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.pdf");
    }

    private async Task<(TablaPdf Emitidas, TablaPdf Recibidas, ResultadoAnticipos Resultado, string Subtitulo)> TablasAsync(
        CancellationToken ct, bool conDocumentos)
    {
        // The report is generated again here, independently of OnGetAsync, and the subtitle gets
        // one suffix for each active filter, with deduplicated states.
        ResultadoAnticipos r = await _reporte.GenerarAsync(Parametros(), ct);
        string sub = await SubtituloPdfAsync(ct);
        if (SoloPendientes)
        {
            sub += " · Solo pendientes";
        }
        if (Estados.Count > 0)
        {
            sub += " · Estados: " + string.Join(", ", Estados.Distinct().Select(NombresAnticipo.Estado));
        }
        if (!string.IsNullOrWhiteSpace(Uuid))
        {
            sub += " · Uuid: " + Uuid.Trim();
        }
        return (TablasPdfAnticipos.Seccion(r.Emitidas, "Anticipos — Emitidas", sub, conDocumentos),
                TablasPdfAnticipos.Seccion(r.Recibidas, "Anticipos — Recibidas", sub, conDocumentos),
                r, sub);
    }

    private ParametrosAnticipos Parametros()
    {
        var comun = Filtro();
        return new ParametrosAnticipos(
            comun.EmpresaIds, comun.FechaInicio, comun.FechaFin, comun.Contrapartes,
            Estados.Count > 0 ? Estados.Distinct().ToList() : null,
            Uuid, SoloPendientes);
    }
}
