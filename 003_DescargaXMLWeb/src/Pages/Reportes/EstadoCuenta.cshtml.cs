/*
 * Serves the invoice statement-of-account report as a page, an Excel workbook and a PDF. It builds
 * on PaginaReporteBase, which supplies the company list, the date range, the filter validation and
 * the summary. The base filter is combined with two flags of this page, SoloConSaldo and
 * ConsiderarNotas, in FiltroFacturas. The page handler stores the result and builds summary cards
 * from it. Both exports run the report again through TablasAsync, which also writes the subtitles,
 * and then lay the result out as sheets or as PDF tables.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.EstadoCuenta;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;

namespace DescargaXML.Web.Pages.Reportes;

public class EstadoCuentaModel : PaginaReporteBase
{
    private readonly ReporteEstadoCuentaFacturas _reporte;

    public EstadoCuentaModel(AppDbContext db, ReporteEstadoCuentaFacturas reporte) : base(db)
    {
        _reporte = reporte;
    }

    /// <summary>
    /// Tells the base which optional filter this page exposes, the counterparty RFC.
    /// </summary>
    public override FiltrosDisponibles Disponibles => FiltrosDisponibles.RfcContraparte;

    [BindProperty(SupportsGet = true)] public bool SoloConSaldo { get; set; }

    // Por defecto se incluyen; se puede excluir para ver solo facturas y pagos.
    [BindProperty(SupportsGet = true)] public bool ConsiderarNotas { get; set; } = true;
    /// <summary>
    /// Holds an empty result with an emitidas section and a recibidas section, so cards and summary
    /// can still be built when the filters are invalid and the report is not run.
    /// </summary>
    public ResultadoEstadoCuentaFacturas Resultado { get; private set; } = new(
        new SeccionEstadoCuenta(Array.Empty<FacturaEstadoCuenta>(), Array.Empty<TotalPorMoneda>()),
        new SeccionEstadoCuenta(Array.Empty<FacturaEstadoCuenta>(), Array.Empty<TotalPorMoneda>()));

    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = Array.Empty<TarjetaResumen>();

    public override string RutaPagina => "/Reportes/EstadoCuenta";

    /// <summary>
    /// The second value of each pair is a label, which is null when the flag is at its default:
    /// SoloConSaldo false, or ConsiderarNotas true.
    /// </summary>
    protected override IReadOnlyList<FiltroPropio> FiltrosPropios => new[]
    {
        new FiltroPropio($"SoloConSaldo={SoloConSaldo}", SoloConSaldo ? "Solo con saldo" : null),
        new FiltroPropio($"ConsiderarNotas={ConsiderarNotas}", ConsiderarNotas ? null : "Sin notas de crédito"),
    };

    public async Task OnGetAsync(CancellationToken ct)
    {
        await CargarEmpresasAsync(ct);

        if (FiltrosValidos())
            Resultado = await _reporte.GenerarAsync(FiltroFacturas(), ct);

        // Runs even when the filters are invalid, in which case the cards come from the empty
        // default result.
        Tarjetas = TarjetasEstadoCuenta.Armar(Resultado);
        ComponerResumen(Resultado.HayDatos);
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        // Both exports reject invalid filters before any query runs.
        if (!FiltrosValidos())
            return FiltrosInvalidos();

        // The Excel tables are built without movements, because movements get their own
        // Movimientos sheet. The PDF handler requests them with the tables instead.
        var (emitidas, recibidas, resultado, subtituloReporte, subtituloFiltro) = await TablasAsync(ct, conMovimientos: false);

        byte[] archivo = GeneradorExcelReporte.GenerarHojas(new[]
        {
            ("Emitidas", emitidas),
            ("Recibidas", recibidas),
            ("Movimientos", TablasPdfReportes.EstadoCuentaMovimientos(resultado, subtituloReporte)),
            ("Pagos otros periodos", TablasPdfReportes.EstadoCuentaPagosOtrosPeriodosHoja(resultado, subtituloFiltro)),
        });
        return ArchivoExcel(archivo, $"estado-cuenta-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.xlsx");
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
            return FiltrosInvalidos();

        var (emitidas, recibidas, resultado, _, subtituloFiltro) = await TablasAsync(ct, conMovimientos: true);

        // Produces four PDF tables in this order: emitidas, recibidas, then the payments from
        // other periods for each side under the filter subtitle.
        byte[] archivo = GeneradorPdfReporte.Generar(new[]
        {
            emitidas,
            recibidas,
            TablasPdfReportes.EstadoCuentaPagosOtrosPeriodos(resultado.Emitidas.PagosOtrosPeriodos, "Pagos de otros periodos — Emitidas", subtituloFiltro),
            TablasPdfReportes.EstadoCuentaPagosOtrosPeriodos(resultado.Recibidas.PagosOtrosPeriodos, "Pagos de otros periodos — Recibidas", subtituloFiltro),
        });
        return File(archivo, "application/pdf", $"estado-cuenta-{FechaInicio:yyyyMMdd}-{FechaFin:yyyyMMdd}.pdf");
    }

    /// <summary>
    /// Runs the report again rather than reusing Resultado, because export requests do not pass
    /// through OnGetAsync. With SoloConSaldo true and ConsiderarNotas false, the report subtitle is
    /// the logo subtitle followed by " · Solo con saldo · Sin notas de crédito", and the filter
    /// subtitle keeps only " · Sin notas de crédito".
    /// </summary>
    private async Task<(TablaPdf Emitidas, TablaPdf Recibidas, ResultadoEstadoCuentaFacturas Resultado, string SubtituloReporte, string SubtituloFiltro)> TablasAsync(
        CancellationToken ct, bool conMovimientos)
    {
        var resultado = await _reporte.GenerarAsync(FiltroFacturas(), ct);
        string subtituloLogo = await SubtituloPdfAsync(ct);
        string sufijoNotas = ConsiderarNotas ? "" : " · Sin notas de crédito";
        string subtituloReporte = subtituloLogo + (SoloConSaldo ? " · Solo con saldo" : "") + sufijoNotas;
        string subtituloFiltro = subtituloLogo + sufijoNotas;

        return (
            TablasPdfReportes.EstadoCuentaFacturas(resultado.Emitidas, "Estado de cuenta — Emitidas", subtituloReporte, conMovimientos),
            TablasPdfReportes.EstadoCuentaFacturas(resultado.Recibidas, "Estado de cuenta — Recibidas", subtituloReporte, conMovimientos),
            resultado,
            subtituloReporte,
            subtituloFiltro);
    }

    /// <summary>
    /// Copies the companies, dates and counterparties from the base filter and adds this page's two
    /// flags.
    /// </summary>
    private FiltroEstadoCuentaFacturas FiltroFacturas()
    {
        var filtro = Filtro();
        return new(filtro.EmpresaIds, filtro.FechaInicio, filtro.FechaFin, filtro.Contrapartes, SoloConSaldo, ConsiderarNotas);
    }
}
