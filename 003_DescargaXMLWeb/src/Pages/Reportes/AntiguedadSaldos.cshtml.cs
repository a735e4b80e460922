/*
 * Serves an aging-of-balances report for customers or suppliers at a cut-off date, as an HTML
 * page, an Excel workbook or a PDF. Query-string filters are bound on GET. Before any handler
 * runs, the page filter trims the company ids and resolves the counterparty search into
 * _contraparteResuelta, which SelContrapartes reads later. Each handler validates the RFC filters,
 * builds ParametrosEstadoCuenta and asks ReporteEstadoCuenta for the result. With no Rfc the
 * output is the per-account summary; with an Rfc it is the detail for that one counterparty. The
 * HTML handler also builds removable filter chips, summary cards and the empty-list notice.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.EstadoCuenta;
using DescargaXML.Core.Servicios;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Linq;
using DescargaXML.Web.Pages.Reportes.Tarjetas;

namespace DescargaXML.Web.Pages.Reportes;

public class AntiguedadSaldosModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ReporteEstadoCuenta _reporte;
    /// <summary>
    /// Set by ResolverContraparteAsync, both in the page filter and again in OnGetAsync.
    /// SelContrapartes depends on it, so it must be resolved before any handler reads the
    /// selection.
    /// </summary>
    private SeleccionLista _contraparteResuelta;

    public AntiguedadSaldosModel(AppDbContext db, ReporteEstadoCuenta reporte)
    {
        _db = db;
        _reporte = reporte;
    }

    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }

    [BindProperty(SupportsGet = true)]
    public List<int> EmpresaIds { get; set; } = new();
    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];

    [BindProperty(SupportsGet = true)]
    public LadoEstadoCuenta Lado { get; set; } = LadoEstadoCuenta.Clientes;

    [BindProperty(SupportsGet = true)]
    public DateTime FechaCorte { get; set; } = DateTime.Today;

    [BindProperty(SupportsGet = true)]
    public string RfcContraparte { get; set; }
    [BindProperty(SupportsGet = true)]
    public string Contraparte { get; set; }

    [BindProperty(SupportsGet = true)]
    public List<string> Contrapartes { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public List<string> ContrapartesExcluidas { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public bool SoloConSaldo { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool ConsiderarNotas { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public string Rfc { get; set; }
    /// <summary>
    /// Any side other than Clientes gets the supplier title.
    /// </summary>
    public string Titulo => Lado != LadoEstadoCuenta.Clientes
        ? "Antigüedad de saldos de proveedores"
        : "Antigüedad de saldos de clientes";

    /// <summary>
    /// Normalised detail RFC: " abc " becomes "ABC". A null or blank Rfc gives null, which switches
    /// every output back to summary mode.
    /// </summary>
    private string RfcDetalle => string.IsNullOrWhiteSpace(Rfc) ? null : Rfc.Trim().ToUpperInvariant();

    public SeleccionLista SelContrapartes =>
        ContraparteFiltro.Elegir(_contraparteResuelta, Contrapartes, ContrapartesExcluidas, RfcContraparte);

    /// <summary>
    /// A free-text Contraparte takes precedence and is sent alone; otherwise the include/exclude
    /// lists of the current selection are serialised.
    /// </summary>
    private IEnumerable<string> ParametrosContraparte() =>
        ContraparteFiltro.Hay(Contraparte)
            ? new[] { "Contraparte=" + Uri.EscapeDataString(Contraparte.Trim()) }
            : SeleccionListaWeb.Parametros("Contrapartes", "ContrapartesExcluidas", SelContrapartes);

    /// <summary>
    /// In detail mode the report is narrowed to just the detail RFC, and the counterparty selection
    /// is ignored.
    /// </summary>
    private SeleccionLista ContrapartesReporte => RfcDetalle is { } rfcDetalle
            ? SeleccionLista.Incluir(new[] { rfcDetalle })
            : SelContrapartes;

    public List<string> ErroresFiltro { get; } = [];
    /// <summary>
    /// Starts empty so the page can still render when validation fails and no report is generated.
    /// </summary>
    public ResultadoEstadoCuenta Resultado { get; private set; } =
        new([], [], []);

    /// <summary>Tarjetas del resumen por rangos de antigüedad, de las cuentas visibles.</summary>
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    /// <summary>
    /// Placeholder until ComponerResumen replaces it. Ruta can be used here before its declaration
    /// because it is a const.
    /// </summary>
    public FiltrosResumenModel FiltrosResumen { get; private set; } = new(
        Array.Empty<ChipFiltro>(), "dx-filtros", 0, false, Ruta);

    public ListaVaciaModel? ListaVacia { get; private set; }

    private const string Ruta = "/Reportes/AntiguedadSaldos";

    /// <summary>
    /// Estado de los filtros del resumen sin uno de ellos, para armar la URL de
    /// "quitar" ese chip.
    /// </summary>
    private string ConsultaSin(Omitir o)
    {
        // Filtrado=true is always kept, so a removal link still counts as a filtered request for
        // company defaulting and the chip count.
        var partes = new List<string> { "Filtrado=true" };
        if (!o.HasFlag(Omitir.Empresas))
            partes.AddRange(EmpresaIds.Distinct().Select(id => $"EmpresaIds={id}"));

        // Side and cut-off date are always kept, since neither has a removable chip.
        partes.Add($"Lado={Lado}");
        partes.Add($"FechaCorte={FechaCorte:yyyy-MM-dd}");

        if (!o.HasFlag(Omitir.Contrapartes))
            partes.AddRange(ParametrosContraparte());

        if (!o.HasFlag(Omitir.SoloConSaldo))
            partes.Add($"SoloConSaldo={SoloConSaldo}");
        if (!o.HasFlag(Omitir.ConsiderarNotas))
            partes.Add($"ConsiderarNotas={ConsiderarNotas}");

        // Uses the normalised RfcDetalle, unlike Consulta, which only trims the rfc it is given.
        if (!o.HasFlag(Omitir.Rfc) && RfcDetalle is { } rfcDetalle)
            partes.Add("Rfc=" + Uri.EscapeDataString(rfcDetalle));

        return string.Join("&", partes);
    }

    /// <summary>
    /// Powers of two so values can be combined with | and tested with HasFlag; each chip here
    /// passes a single value.
    /// </summary>
    [Flags]
    private enum Omitir
    {
        Nada = 0,
        Empresas = 1,
        Contrapartes = 2,
        SoloConSaldo = 4,
        ConsiderarNotas = 8,
        Rfc = 16,
    }

    private void ComponerResumen()
    {
        var chips = new List<ChipFiltro>();
        // The cut-off chip gets a null removal URL, so it cannot be removed and is not counted
        // below.
        chips.Add(new ChipFiltro($"Corte: {FechaCorte:dd/MM/yyyy}", null));
        if (RfcDetalle != null)
            chips.Add(new ChipFiltro("RFC: " + RfcDetalle, ConsultaSin(Omitir.Rfc)));

        var empresas = EmpresaIds.Distinct().ToList();
        if (empresas.Count == 1)
        {
            // Shows the company's RFC when it is among the visible companies, otherwise falls back
            // to the raw id.
            var rfc = Empresas.FirstOrDefault(e => e.Id == empresas[0])?.Rfc ?? empresas[0].ToString();
            chips.Add(new ChipFiltro($"Empresa: {rfc}", ConsultaSin(Omitir.Empresas)));
        }
        else if (empresas.Count > 1)
            chips.Add(new ChipFiltro($"Empresas: {empresas.Count}", ConsultaSin(Omitir.Empresas)));

        // A free-text Contraparte produces a chip even when the list selection is still "all".
        if (!SelContrapartes.EsTodas || ContraparteFiltro.Hay(Contraparte))
            chips.Add(new ChipFiltro(
                "Contraparte: " + ContraparteFiltro.Describir(Contraparte, SelContrapartes),
                ConsultaSin(Omitir.Contrapartes)));
        if (!SoloConSaldo)
            chips.Add(new ChipFiltro("Incluye saldados", ConsultaSin(Omitir.SoloConSaldo)));
        if (!ConsiderarNotas)
            chips.Add(new ChipFiltro("Sin notas de crédito", ConsultaSin(Omitir.ConsiderarNotas)));

        // The count covers only removable chips, and only when Filtrado is set. For example,
        // Filtrado with an RFC and two companies yields the RFC and Empresas chips, so 2, because
        // the cut-off chip is excluded. The flag is raised when there are validation errors or
        // when the selection excludes every counterparty.
        FiltrosResumen = new FiltrosResumenModel(chips, "dx-filtros",
            Filtrado ? chips.Count(c => c.UrlQuitar != null) : 0,
            ErroresFiltro.Count > 0 || SelContrapartes.EsNinguna,
            Ruta);

        // Summary mode is empty when there are no summary rows; detail mode is empty only when
        // both invoice lists are empty.
        var sinResultado = RfcDetalle == null
            ? !Resultado.Resumen.Any()
            : !Resultado.Facturas.Any() && !Resultado.SinFactura.Any();
        // The empty-list notice is suppressed when there are filter errors, since those are shown
        // instead.
        ListaVacia = sinResultado && ErroresFiltro.Count == 0 ? ListasVacias.Reporte(Filtrado, Ruta) : null;

        // Cards are built only in summary mode.
        Tarjetas = RfcDetalle == null
            ? TarjetasAntiguedad.Armar(Resultado.Resumen)
            : Array.Empty<TarjetaResumen>();
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Re-resolves the company ids and counterparty after the page filter, so the report uses
        // the companies returned by ServicioEmpresaPredeterminada.
        await CargarEmpresasAsync(ct);

        // On invalid filters Resultado stays empty and ErroresFiltro holds the messages for the
        // page.
        if (FiltrosValidos())
            Resultado = await _reporte.GenerarAsync(Parametros(), ct);

        ComponerResumen();
    }

    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
            return FiltrosInvalidos();

        // Generates the report afresh. Unlike OnGetAsync, it relies on the company trimming and
        // counterparty resolution already done by the page filter.
        var resultado = await _reporte.GenerarAsync(Parametros(), ct);
        var bytes = GeneradorExcelEstadoCuenta.Generar(resultado, Titulo, await SubtituloAsync(ct));
        var sufijo = Lado == LadoEstadoCuenta.Clientes ? "clientes" : "proveedores";
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"antiguedad-saldos-{sufijo}-{FechaCorte:yyyyMMdd}.xlsx");
    }

    public async Task<IActionResult> OnGetPdfAsync(CancellationToken ct)
    {
        if (!FiltrosValidos())
            return FiltrosInvalidos();

        var resultado = await _reporte.GenerarAsync(Parametros(), ct);
        var subtitulo = await SubtituloAsync(ct);
        var sufijo = Lado == LadoEstadoCuenta.Clientes ? "clientes" : "proveedores";

        // Without an Rfc the PDF is the summary table. With one it is the detail for that RFC, and
        // the RFC is appended to the file name.
        if (RfcDetalle == null)
        {
            var tablaResumen = TablasPdfReportes.EstadoCuentaResumen(resultado, Titulo, subtitulo);
            var bytesResumen = GeneradorPdfReporte.Generar(tablaResumen);
            return File(bytesResumen, "application/pdf", $"antiguedad-saldos-{sufijo}-{FechaCorte:yyyyMMdd}.pdf");
        }

        var tablaDetalle = TablasPdfReportes.EstadoCuentaDetalle(resultado, RfcDetalle, subtitulo);
        var bytesDetalle = GeneradorPdfReporte.Generar(tablaDetalle);
        return File(bytesDetalle, "application/pdf", $"antiguedad-saldos-{sufijo}-{FechaCorte:yyyyMMdd}-{RfcDetalle}.pdf");
    }
    /// <summary>
    /// Full query string of the current filters for links. A given rfc is added trimmed but with
    /// its case unchanged, which makes the target request a detail view.
    /// </summary>
    public string Consulta(string rfc = null)
    {
        var partes = new List<string> { "Filtrado=true" };
        partes.AddRange(EmpresaIds.Distinct().Select(id => $"EmpresaIds={id}"));
        partes.Add($"Lado={Lado}");
        partes.Add($"FechaCorte={FechaCorte:yyyy-MM-dd}");
        partes.AddRange(ParametrosContraparte());
        partes.Add($"SoloConSaldo={SoloConSaldo}");
        partes.Add($"ConsiderarNotas={ConsiderarNotas}");
        if (!string.IsNullOrWhiteSpace(rfc))
            partes.Add("Rfc=" + Uri.EscapeDataString(rfc.Trim()));

        return string.Join("&", partes);
    }

    private ParametrosEstadoCuenta Parametros() => new(
        EmpresaIds,
        Lado,
        FechaCorte,
        ContrapartesReporte,
        SoloConSaldo,
        ConsiderarNotas);

    private bool FiltrosValidos()
    {
        // Cleared first so errors from an earlier call in the same request do not accumulate.
        ErroresFiltro.Clear();
        // Only the two RFC fields are checked, and blank values pass.
        if (!string.IsNullOrWhiteSpace(RfcContraparte) && !CatalogoSat.EsRfcValido(RfcContraparte))
            ErroresFiltro.Add("El RFC de la contraparte no es válido (12 o 13 letras y números).");
        if (!string.IsNullOrWhiteSpace(Rfc) && !CatalogoSat.EsRfcValido(Rfc))
            ErroresFiltro.Add("El RFC no es válido (12 o 13 letras y números).");

        return ErroresFiltro.Count == 0;
    }

    private async Task CargarEmpresasAsync(CancellationToken ct)
    {
        // Replaces the bound ids with what ServicioEmpresaPredeterminada returns for the current
        // user, passing Filtrado along.
        EmpresaIds = await new ServicioEmpresaPredeterminada(_db).ResolverAsync(
            UsuarioActual.Id(User), EmpresaIds, Filtrado, ct);
        // Companies visible to the user, sorted by RFC, used by the single-company chip and the
        // page.
        var visibles = await Acceso.EmpresasVisiblesAsync(ct, true);
        Empresas = visibles.OrderBy(e => e.Rfc).ToList();
        await ResolverContraparteAsync(ct);
    }

    private async Task ResolverContraparteAsync(CancellationToken ct)
    {
        // Al corte: "en adelante" es lo que queda vigente en esa fecha.
        _contraparteResuelta = await ContraparteFiltro.ResolverAsync(
            Contraparte, EmpresaIds, null, hasta: FechaCorte, new ListaContrapartes(_db), ct);
    }

    private AccesoEmpresas _acceso;
    /// <summary>
    /// Created lazily once per page instance and shared by the page filter and CargarEmpresasAsync.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// Acota las empresas a las visibles del usuario.
    /// </summary>
    public override async Task OnPageHandlerExecutionAsync(
        PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // Runs after model binding and before any handler. This means the Excel and PDF handlers,
        // which do not call CargarEmpresasAsync, still get trimmed company ids and a resolved
        // counterparty.
        EmpresaIds = await RecorteEmpresas.AplicarAsync(context, EmpresaIds, Filtrado, Acceso, HttpContext.RequestAborted);
        await ResolverContraparteAsync(HttpContext.RequestAborted);
        await next();
    }

    private async Task<string> SubtituloAsync(CancellationToken ct)
    {
        // With no RFCs the subtitle names all companies.
        var rfcs = TablasPdfReportes.RfcsParaSubtitulo(
            await FiltroEmpresas.RfcsAsync(_db, EmpresaIds, ct), EmpresaIds);
        var empresas = rfcs.Count == 0 ? "Todas las empresas" : string.Join(", ", rfcs);
        var lado = Lado == LadoEstadoCuenta.Clientes ? "Clientes" : "Proveedores";
        var partes = new List<string> { empresas, lado, $"al {FechaCorte:yyyy-MM-dd}" };
        if (!SoloConSaldo)
            partes.Add("Incluye saldados");
        if (!ConsiderarNotas)
            partes.Add("Sin notas de crédito");
        // Added only when DescribirContrapartes returns text.
        var contrapartes = TablasPdfReportes.DescribirContrapartes(SelContrapartes);
        if (contrapartes != null)
            partes.Add(contrapartes);
        return string.Join(" · ", partes);
    }

    /// <summary>
    /// Returns 400 with all filter messages joined by spaces.
    /// </summary>
    private BadRequestObjectResult FiltrosInvalidos() =>
        BadRequest(string.Join(" ", ErroresFiltro));
}
