/*
 * Builds the detailed CFDI line-item report: it turns query-string filters into one query over
 * downloaded CFDI and shows either paged line items or product groups, or exports the same data to
 * Excel. Each handler runs the same setup in order: defaults and company access, then counterparty
 * resolution, then the list of visible companies. Only after that is `Consulta` safe to call,
 * because it reads the company list, dates and resolved counterparty that the setup fills in.
 * `Parametros` rebuilds the active filters as query pairs. Those pairs feed pagination links, view
 * switches and the removable filter chips.
 */
using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages;
using DescargaXML.Core.Acceso;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Cfdis;

/// <summary>Reporte detallado de CFDI: partidas de conceptos (I, E y T) y agrupación por producto.</summary>
public class DetalladoModel : PageModel
{
    /// <summary>Filas de partida por página.</summary>
    public const int TamanoPagina = 50;

    /// <summary>Productos por página en la vista "Por producto".</summary>
    public const int TamanoGrupos = 500;

    /// <summary>Tipos que muestra el reporte (ingreso, egreso y traslado: los CFDI con partidas).</summary>
    private static readonly string[] TiposVisibles = ["I", "E", "T"];

    /// <summary>Formato con separador de miles para cantidades (cero se muestra como 0).</summary>
    private const string FormatoCantidad = "#,##0.######";

    /// <summary>
    /// Request-scoped database context; the same instance serves the report queries, the access
    /// checks and the log entry written after an export.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Created on first use through `Acceso`, so every access check in one request shares one
    /// instance tied to the current user.
    /// </summary>
    private AccesoEmpresas _acceso;
    /// <summary>
    /// Stays null until `ResolverContraparteAsync` runs. `SelContrapartes`, and through it
    /// `Consulta`, the chips and the advanced filters, read it, so that method must run before any
    /// of them.
    /// </summary>
    private SeleccionLista _contraparteResuelta;

    public DetalladoModel(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Lazily creates the access helper for the current user and caches it in `_acceso`.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// The bound properties come from the query string on GET. Their names must match the pairs
    /// that `Parametros` writes, or the generated links would drop filters.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public List<int> EmpresaIds { get; set; } = [];

    /// <summary>
    /// Set to true by every link this page generates. When it is true,
    /// `AplicarValoresInicialesAsync` skips the default company and default period.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool Filtrado { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? Desde { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? Hasta { get; set; }

    [BindProperty(SupportsGet = true)]
    public VistaDetallado Vista { get; set; }

    [BindProperty(SupportsGet = true)]
    public bool Separar { get; set; }

    /// <summary>
    /// Starts at 1. Each handler clamps it to the computed page count, so an out-of-range value
    /// shows the last page instead of an empty one.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int Pagina { get; set; } = 1;

    [BindProperty(SupportsGet = true)]
    public List<string> TiposComprobante { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> TiposComprobanteExcluidos { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public SentidoFiltro Sentido { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? MetodoPago { get; set; }

    [BindProperty(SupportsGet = true)]
    public List<string> FormasPago { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> FormasPagoExcluidas { get; set; } = [];

    /// <summary>
    /// Free text; `ResolverContraparteAsync` turns it into a list selection stored in
    /// `_contraparteResuelta`.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Contraparte { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Documento { get; set; }

    [BindProperty(SupportsGet = true)]
    public List<string> UsosEmitidas { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosEmitidasExcluidos { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosRecibidas { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public List<string> UsosRecibidasExcluidos { get; set; } = [];

    [BindProperty(SupportsGet = true)]
    public EstatusCfdiFiltro Estatus { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? ClaveProdServ { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Descripcion { get; set; }

    /// <summary>
    /// The properties below are outputs that the handlers fill for the Razor view; they hold empty
    /// defaults until the handler runs.
    /// </summary>
    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public IReadOnlyList<PartidaConcepto> Partidas { get; private set; } = [];
    public IReadOnlyList<GrupoProducto> Grupos { get; private set; } = [];
    public int TotalPaginas { get; private set; } = 1;
    public IReadOnlyList<TarjetaResumen> TarjetasResumen { get; private set; } = [];
    /// <summary>
    /// Placeholder with no chips; `OnGetAsync` replaces it once the chips are built.
    /// </summary>
    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new([], "dx-filtros", 0, false, "/Cfdis/Detallado");

    /// <summary>Filtros avanzados que comparte esta página (sin contabilizado ni tipo de cambio).</summary>
    private const FiltrosDisponibles AvanzadosDisponibles =
        FiltrosDisponibles.MetodoPago | FiltrosDisponibles.FormaPago | FiltrosDisponibles.RfcContraparte |
        FiltrosDisponibles.Estatus | FiltrosDisponibles.UsoCfdi | FiltrosDisponibles.Documento;

    /// <summary>La búsqueda por documento reemplaza al periodo: mientras hay texto, las fechas no entran al filtro.</summary>
    private bool BuscaPorDocumento => BusquedaDocumento.Interpretar(Documento).Tipo != TipoBusquedaDocumento.Ninguna;

    /// <summary>Selección efectiva de tipos, limitada a los tipos que muestra el reporte.</summary>
    public SeleccionLista SelTipos =>
        SeleccionListaWeb.Tipos(TiposComprobante, TiposComprobanteExcluidos)
            .Filtrar(v => TiposVisibles.Contains(v));

    /// <summary>
    /// Included and excluded payment forms, combined into one selection used by the query, the
    /// chips and the advanced filters.
    /// </summary>
    public SeleccionLista SelFormas =>
        SeleccionListaWeb.Formas(FormasPago, FormasPagoExcluidas);

    /// <summary>Selección de usos visible por lado, con el sentido aplicado: un lado fuera del filtro no se consulta.</summary>
    public UsosPorSentido SelUsos
    {
        get
        {
            // Builds both sides from the bound lists; the two extra arguments are passed as null.
            UsosPorSentido u = SeleccionListaWeb.UsosPorLado(
                UsosEmitidas, UsosEmitidasExcluidos, UsosRecibidas, UsosRecibidasExcluidos, null, null);
            // A side that the direction filter leaves out is reset to `Todas`. The filter then
            // applies no use condition for that side, and no chip appears for it. For example,
            // with Sentido=Emitidas, any received-side uses in the URL are ignored.
            return Sentido switch
            {
                SentidoFiltro.Emitidas => u with { Recibidas = SeleccionLista.Todas },
                SentidoFiltro.Recibidas => u with { Emitidas = SeleccionLista.Todas },
                _ => u
            };
        }
    }

    /// <summary>
    /// Wraps the resolved counterparty with empty include and exclude lists; it depends on
    /// `ResolverContraparteAsync` having already run.
    /// </summary>
    public SeleccionLista SelContrapartes => ContraparteFiltro.Elegir(_contraparteResuelta, [], [], null);

    /// <summary>Avisos y opciones de los filtros avanzados (comparten los nombres de propiedad con reportes/ventas).</summary>
    public FiltrosAvanzadosModel Avanzados => new(
        AvanzadosDisponibles, MetodoPago, SelFormas, SeleccionLista.Todas, SelContrapartes, Estatus,
        ContabilizadoFiltro.Todos, SelUsos)
    {
        Sentido = Sentido,
        CamposFechas = "Desde,Hasta",
        TextoContraparte = Contraparte,
        TextoDocumento = Documento
    };

    /// <summary>
    /// Lists only the I, E and T options, each labelled with its catalog description, against the
    /// current `SelTipos`.
    /// </summary>
    public ListaFiltroModel ListaTipos => new(
        "f-tipo", "Tipo de comprobante",
        "TiposComprobante", "TiposComprobanteExcluidos",
        TiposVisibles.Select(k => new OpcionLista(k, $"{k} {CatalogoSat.TiposComprobante[k]}",
            $"{k} {CatalogoSat.TiposComprobante[k]}")).ToList(),
        SelTipos, "Todos", "Ninguno", "seleccionados");

    /// <summary>
    /// Warns when the type selection excludes every type. `OnGetAsync` also uses it to flag the
    /// filter summary.
    /// </summary>
    public string? AvisoTipos => SelTipos.EsNinguna
        ? "Ningún tipo de comprobante seleccionado: no hay resultados."
        : null;

    /// <summary>
    /// Set by `CargarEmpresasAsync`; it also decides whether the Excel partidas sheet gets an
    /// "Empresa" column.
    /// </summary>
    public bool VariasEmpresas { get; private set; }
    /// <summary>
    /// Total line-item count taken from the summary cards, not from the current page; it drives the
    /// page count in the partidas view.
    /// </summary>
    public int TotalResultados { get; private set; }
    /// <summary>
    /// Group count before slicing; it is only filled in the by-product view.
    /// </summary>
    public int TotalGrupos { get; private set; }
    public TarjetasConceptos? Tarjetas { get; private set; }

    /// <summary>CFDI válidos del filtro que aún no han leído sus partidas (en reintento o esperando turno).</summary>
    public int PendientesDeLeer { get; private set; }

    /// <summary>Hay al menos una partida en otra moneda: se identifica debajo de los importes en MXN.</summary>
    public bool MostrarMoneda { get; private set; }
    /// <summary>
    /// Null when there are rows to show; otherwise it holds the empty-state message chosen in
    /// `OnGetAsync`.
    /// </summary>
    public ListaVaciaModel? ListaVacia { get; private set; }

    /// <summary>
    /// A null original amount means the item has no such value and prints a dash. A null MXN value
    /// with an original amount means no exchange rate was available. Otherwise the MXN amount is
    /// formatted with two decimals in the current culture.
    /// </summary>
    public static string Dinero(decimal? mxn, decimal? origen)
    {
        if (origen is null) return "—";
        if (mxn is null) return "sin tipo de cambio";
        return mxn.Value.ToString("N2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Joins the non-blank parts with a hyphen: serie "A" and folio "12" give "A-12", a blank serie
    /// gives "12", and both blank give an empty string.
    /// </summary>
    public static string SerieFolio(string serie, string folio) =>
        string.Join("-", new[] { serie, folio }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();

    /// <summary>Las partidas en pesos no repiten "MXN"; las demás muestran su moneda original.</summary>
    public static string MonedaVisible(string moneda) => EsMxn(moneda) ? "" : moneda.Trim();

    /// <summary>
    /// Delegates the type label to the SAT catalog helper.
    /// </summary>
    public static string TipoTexto(string tipo) => CatalogoSat.DescribirTipoComprobante(tipo);

    /// <summary>
    /// Null, blank and any casing of "MXN" all count as pesos. Items with no currency are therefore
    /// never flagged as foreign.
    /// </summary>
    private static bool EsMxn(string? moneda) => (moneda ?? "").Trim().ToUpperInvariant() is "" or "MXN";

    /// <summary>
    /// Creates a new concepts query each time from the current CFDI filter plus the product key and
    /// description text. Call it only after setup, because `Consulta` reads state that setup
    /// resolves.
    /// </summary>
    private DescargaXML.Core.Reportes.ConsultaConceptos Conceptos() => new(_db, Consulta(), ClaveProdServ, Descripcion);

    private IQueryable<CfdiDescargado> Consulta()
    {
        // Limits the query to the chosen companies without tracking, and keeps only types I, E and
        // T, whatever `SelTipos` says.
        IQueryable<CfdiDescargado> q = FiltroEmpresas.PorEmpresas(_db.Cfdis.AsNoTracking(), EmpresaIds)
            .Where(c => c.TipoComprobante == "I" || c.TipoComprobante == "E" || c.TipoComprobante == "T");
        // A document search replaces the period, so dates are applied only when no document search
        // is active.
        if (!BuscaPorDocumento)
        {
            if (Desde is { } desde)
                q = FechaFlujoExtensiones.FlujoDesde(q, desde.Date);
            if (Hasta is { } hasta)
            {
                // Turns the inclusive end date into an exclusive bound at midnight of the next
                // day; for example, a Hasta that falls on the 10th gives a bound at 00:00 on the
                // 11th. At the calendar's last day, adding a day would overflow, so
                // `DateTime.MaxValue` is used instead.
                DateTime limite = hasta.Date < DateTime.MaxValue.Date ? hasta.Date.AddDays(1) : DateTime.MaxValue;
                q = FechaFlujoExtensiones.FlujoAntesDe(q, limite);
            }
        }

        // Each filter narrows the query in turn. Only "PUE" and "PPD" count as payment methods;
        // any other text applies no method filter.
        q = FiltrosCfdi.PorDocumento(q, Documento);
        q = FiltrosCfdi.PorMetodoPago(q, MetodoPago is "PUE" or "PPD" ? MetodoPago : null);
        q = FiltrosCfdi.PorFormasPago(q, SelFormas);
        q = FiltrosCfdi.PorUsosCfdi(q, SelUsos);
        q = FiltrosCfdi.PorTiposComprobante(q, SelTipos);
        q = FiltrosCfdi.PorContrapartes(q, SelContrapartes);
        q = FiltrosCfdi.PorEstatus(q, Estatus);
        return FiltrosCfdi.PorSentido(q, Sentido);
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await AplicarValoresInicialesAsync(ct);
        await ResolverContraparteAsync(ct);
        await CargarEmpresasAsync(ct);

        // Cards are computed over the whole filter, not just the page; their line-item count also
        // sizes the pagination.
        ConsultaConceptos conceptos = Conceptos();
        Tarjetas = await conceptos.TarjetasAsync(ct);
        TotalResultados = Tarjetas.Partidas;
        // Counts valid CFDI in the chosen companies whose line items have not been read yet, so
        // the view can explain why totals may be incomplete.
        PendientesDeLeer = await conceptos.PendientesDeLeerAsync(EmpresaIds, ct);

        if (Vista == VistaDetallado.PorProducto)
        {
            // Loads every group and pages in memory. For example, 1,200 groups give
            // ceil(1200/500)=3 pages, and page 3 holds groups 1,001 to 1,200.
            IReadOnlyList<GrupoProducto> todos = await conceptos.PorProductoAsync(Separar, ct);
            TotalGrupos = todos.Count;
            TotalPaginas = Math.Max(1, (int)Math.Ceiling(TotalGrupos / (double)TamanoGrupos));
            Pagina = Math.Clamp(Pagina, 1, TotalPaginas);
            Grupos = todos.Skip((Pagina - 1) * TamanoGrupos).Take(TamanoGrupos).ToList();
        }
        else
        {
            // Zero results still yield one page. For example, 120 items give ceil(2.4)=3 pages,
            // and a request for page 7 is clamped to page 3.
            TotalPaginas = Math.Max(1, (int)Math.Ceiling(TotalResultados / (double)TamanoPagina));
            Pagina = Math.Clamp(Pagina, 1, TotalPaginas);
            (_, Partidas) = await conceptos.PartidasAsync(Pagina, TamanoPagina, ct);
            // Only the rows on the current page decide whether the currency line is shown.
            MostrarMoneda = Partidas.Any(p => !EsMxn(p.Moneda));
        }

        TarjetasResumen = ArmarTarjetas(Tarjetas);
        // The chips must be built after `Vista` and `Pagina` are final, because each chip's
        // removal URL comes from `Parametros`.
        IReadOnlyList<ChipFiltro> chips = ArmarChips();
        FiltrosResumen = new FiltrosResumenModel(
            chips, "dx-filtros", Filtrado ? chips.Count(c => c.UrlQuitar is not null) : 0,
            Avanzados.AvisoNinguna is not null || AvisoTipos is not null, "/Cfdis/Detallado");

        // Emptiness is judged on the current view's list: groups in the product view, line items
        // otherwise.
        bool hay = Vista == VistaDetallado.PorProducto ? Grupos.Count > 0 : Partidas.Count > 0;
        // A filtered request suggests removing filters. An unfiltered first visit with no rows
        // points to the downloads page, since line items come from downloaded CFDI.
        ListaVacia = hay ? null : Filtrado
            ? new ListaVaciaModel("Ningún concepto coincide con estos filtros",
                "Quita algún filtro o amplía el periodo.", "Quitar filtros", "/Cfdis/Detallado")
            : new ListaVaciaModel("Aún no hay conceptos de este periodo",
                "Los conceptos se leen de cada CFDI al descargarlo; revisa el estado de las descargas.",
                "Ver descargas", "/DescargasSat");
    }

    /// <summary>Exporta el reporte detallado a Excel: partidas (una fila por concepto) o productos agrupados, ambos con moneda MXN.</summary>
    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        // Same setup order as `OnGetAsync`. `CargarEmpresasAsync` must come before
        // `TablaPartidas`, because the company column depends on `VariasEmpresas`.
        await AplicarValoresInicialesAsync(ct);
        await ResolverContraparteAsync(ct);
        await CargarEmpresasAsync(ct);

        ConsultaConceptos conceptos = Conceptos();
        string hoja;
        TablaPdf tabla;
        int filas;
        if (Vista == VistaDetallado.PorProducto)
        {
            IReadOnlyList<GrupoProducto> grupos = await conceptos.PorProductoAsync(Separar, ct);
            hoja = "Por producto";
            tabla = TablaGrupos(grupos);
            filas = grupos.Count;
        }
        else
        {
            // The export ignores pagination and takes every matching line item.
            IReadOnlyList<PartidaConcepto> partidas = await conceptos.TodasLasPartidasAsync(ct);
            hoja = "Partidas";
            tabla = TablaPartidas(partidas);
            filas = partidas.Count;
        }
        // Writes one sheet, named after the view, from the table built above.
        byte[] excel = GeneradorExcelReporte.GenerarHojas([(hoja, tabla)]);

        // The log entry is tied to a company only when exactly one positive id was chosen;
        // otherwise it has no company.
        int? empresaLog = EmpresaIds is { Count: 1 } uno && uno[0] > 0 ? uno[0] : null;
        string rol = User.Identity?.Name ?? "";
        // The log message records the sheet name, the row count and the user's identity name, or
        // an empty string when there is none.
        await RegistrarAsync(empresaLog, true, $"Excel de CFDI detallado ({hoja}, {filas} filas) descargado por {rol}.", ct);

        // The file name carries the server's local date in year-month-day form.
        return File(excel, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"cfdi-detallado-{DateTime.Today:yyyy-MM-dd}.xlsx");
    }

    private async Task AplicarValoresInicialesAsync(CancellationToken ct)
    {
        if (Filtrado)
        {
            // A filtered request keeps only the requested companies that the user may access. No
            // default company or period is added, so an open-ended period stays open.
            EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);
            return;
        }

        // A first visit resolves the user's default company and then applies the same access
        // restriction.
        EmpresaIds = await new ServicioEmpresaPredeterminada(_db).ResolverAsync(UsuarioActual.Id(User), EmpresaIds, false, ct);
        EmpresaIds = await Acceso.RestringirAsync(EmpresaIds, ct);
        // The default period runs from the first day of the current month through today. It
        // applies only when neither bound was given.
        if (Desde is null && Hasta is null)
        {
            DateTime hoy = DateTime.Today;
            Desde = new DateTime(hoy.Year, hoy.Month, 1);
            Hasta = hoy;
        }
    }

    private async Task ResolverContraparteAsync(CancellationToken ct)
    {
        // While a document search is active, counterparty matching ignores the period, just as
        // `Consulta` does.
        DateTime? desde = BuscaPorDocumento ? null : Desde;
        DateTime? hasta = BuscaPorDocumento ? null : Hasta;
        _contraparteResuelta = await ContraparteFiltro.ResolverAsync(
            Contraparte, EmpresaIds, desde, hasta, new ListaContrapartes(_db), ct);
    }

    private async Task CargarEmpresasAsync(CancellationToken ct)
    {
        // Companies are sorted by RFC for the selector and for the RFC lookup in the chips.
        List<Empresa> accesibles = await Acceso.EmpresasVisiblesAsync(ct, true);
        Empresas = accesibles.OrderBy(e => e.Rfc).ToList();
        // With no explicit selection, several companies means the user can see more than one;
        // otherwise it counts distinct selected ids.
        VariasEmpresas = EmpresaIds.Count == 0 ? Empresas.Count > 1 : EmpresaIds.Distinct().Count() > 1;
    }

    /// <summary>
    /// Produces (group, pair) tuples. The group name lets `ConsultaSin` drop one filter, and the
    /// pairs must round-trip through model binding. "Filtrado=true" is always first, so every
    /// generated link counts as filtered. `Pagina` is never emitted.
    /// </summary>
    private IEnumerable<(string Grupo, string Par)> Parametros()
    {
        yield return ("Filtrado", "Filtrado=true");
        foreach (int id in EmpresaIds.Distinct())
            yield return ("Empresa", $"EmpresaIds={id}");
        // Dates use the invariant year-month-day form, so binding reads them back the same way in
        // any culture.
        if (Desde is { } d) yield return ("Periodo", "Desde=" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (Hasta is { } h) yield return ("Periodo", "Hasta=" + h.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Dates are still emitted during a document search, so clearing the document brings the
        // period back.
        if (BuscaPorDocumento)
            yield return ("Documento", $"Documento={Uri.EscapeDataString(Documento!.Trim())}");
        if (Sentido != SentidoFiltro.Todos) yield return ("Sentido", $"Sentido={Sentido}");
        foreach (string par in SeleccionListaWeb.Parametros(nameof(TiposComprobante), nameof(TiposComprobanteExcluidos), SelTipos))
            yield return ("Tipo", par);
        if (MetodoPago is "PUE" or "PPD") yield return ("Metodo", $"MetodoPago={MetodoPago}");
        foreach (string par in SeleccionListaWeb.Parametros(nameof(FormasPago), nameof(FormasPagoExcluidas), SelFormas))
            yield return ("Forma", par);
        if (ContraparteFiltro.Hay(Contraparte))
            yield return ("Contraparte", $"Contraparte={Uri.EscapeDataString(Contraparte!.Trim())}");
        // Uses the direction-adjusted `SelUsos`, so a side hidden by the direction filter adds no
        // pairs.
        foreach (string par in SeleccionListaWeb.Parametros(
            nameof(UsosEmitidas), nameof(UsosEmitidasExcluidos), SelUsos.Emitidas))
            yield return ("UsoEmitidas", par);
        foreach (string par in SeleccionListaWeb.Parametros(
            nameof(UsosRecibidas), nameof(UsosRecibidasExcluidos), SelUsos.Recibidas))
            yield return ("UsoRecibidas", par);
        if (Estatus != EstatusCfdiFiltro.Todos) yield return ("Estatus", $"Estatus={Estatus}");
        if (!string.IsNullOrWhiteSpace(ClaveProdServ)) yield return ("Clave", $"ClaveProdServ={Uri.EscapeDataString(ClaveProdServ.Trim())}");
        if (!string.IsNullOrWhiteSpace(Descripcion)) yield return ("Descripcion", $"Descripcion={Uri.EscapeDataString(Descripcion.Trim())}");
        // The default partidas view adds nothing; only the other view is written.
        if (Vista != VistaDetallado.Partidas) yield return ("Vista", $"Vista={Vista}");
        if (Separar) yield return ("Separar", "Separar=true");
    }

    /// <summary>
    /// Rebuilds the query without any pair whose group is listed. The group names "Vista" and
    /// "Separar" match the `nameof` values that `UrlVista` passes.
    /// </summary>
    private string ConsultaSin(params string[] grupos) =>
        string.Join("&", Parametros().Where(p => !grupos.Contains(p.Grupo)).Select(p => p.Par));

    /// <summary>Consulta con todos los filtros vigentes, sin paginación.</summary>
    public string ConsultaBase => ConsultaSin();

    /// <summary>URL para una página concreta conservando los filtros.</summary>
    public string UrlPagina(int pagina)
    {
        // Adds the page number to the full filter query, skipping an empty part so no stray "&"
        // appears.
        string consulta = string.Join("&", new[] { ConsultaBase, $"Pagina={pagina}" }.Where(x => x.Length > 0));
        return "?" + consulta;
    }

    /// <summary>Conmuta la vista conservando los filtros.</summary>
    public string UrlVista(VistaDetallado vista) =>
        "?" + ConsultaSin(nameof(Vista), nameof(Separar)) + (vista == VistaDetallado.PorProducto ? "&Vista=PorProducto" : "");

    /// <summary>
    /// Builds one chip per active filter. The removal URL for a chip is the current query without
    /// that chip's group.
    /// </summary>
    private IReadOnlyList<ChipFiltro> ArmarChips()
    {
        // Local helper that gives a chip's removal link: this page's path plus every filter except
        // the named group.
        string UrlSin(string grupo) => "/Cfdis/Detallado?" + ConsultaSin(grupo);

        List<ChipFiltro> chips = [];
        // A document search shows its own removable chip instead of the period. Period chips have
        // no removal URL, so they are not counted as removable.
        if (BuscaPorDocumento)
            chips.Add(new ChipFiltro($"Documento: {Documento!.Trim()}", UrlSin("Documento")));
        else if (Desde is { } d && Hasta is { } h)
            chips.Add(new ChipFiltro($"{d:dd/MM/yyyy} – {h:dd/MM/yyyy}", null));
        else if (Desde is { } d2)
            chips.Add(new ChipFiltro($"Desde {d2:dd/MM/yyyy}", null));
        else if (Hasta is { } h2)
            chips.Add(new ChipFiltro($"Hasta {h2:dd/MM/yyyy}", null));

        List<int> empresas = EmpresaIds.Distinct().ToList();
        // Shows the company's RFC when it is in the visible list, and falls back to the numeric id
        // otherwise.
        if (empresas.Count == 1)
            chips.Add(new ChipFiltro($"Empresa: {Empresas.FirstOrDefault(x => x.Id == empresas[0])?.Rfc ?? empresas[0].ToString(CultureInfo.InvariantCulture)}", UrlSin("Empresa")));
        else if (empresas.Count > 1)
            chips.Add(new ChipFiltro($"Empresas: {empresas.Count}", UrlSin("Empresa")));

        if (Sentido != SentidoFiltro.Todos)
            chips.Add(new ChipFiltro(Sentido == SentidoFiltro.Emitidas ? "Emitidas" : "Recibidas", UrlSin("Sentido")));
        if (!SelTipos.EsTodas)
            chips.Add(new ChipFiltro("Tipo: " + SeleccionListaWeb.Describir(SelTipos), UrlSin("Tipo")));
        if (MetodoPago is "PUE" or "PPD")
            chips.Add(new ChipFiltro($"Método: {MetodoPago}", UrlSin("Metodo")));
        if (!SelFormas.EsTodas)
            chips.Add(new ChipFiltro("Forma de pago: " + SeleccionListaWeb.Describir(SelFormas), UrlSin("Forma")));
        // A chip appears when the resolved selection narrows results or when counterparty text was
        // typed, even if that text matched nothing.
        if (!SelContrapartes.EsTodas || ContraparteFiltro.Hay(Contraparte))
            chips.Add(new ChipFiltro("Contraparte: " + ContraparteFiltro.Describir(Contraparte, SelContrapartes), UrlSin("Contraparte")));
        if (!SelUsos.Emitidas.EsTodas)
            chips.Add(new ChipFiltro("Uso (emitidas): " + SeleccionListaWeb.Describir(SelUsos.Emitidas), UrlSin("UsoEmitidas")));
        if (!SelUsos.Recibidas.EsTodas)
            chips.Add(new ChipFiltro("Uso (recibidas): " + SeleccionListaWeb.Describir(SelUsos.Recibidas), UrlSin("UsoRecibidas")));
        if (Estatus != EstatusCfdiFiltro.Todos)
            chips.Add(new ChipFiltro(Estatus == EstatusCfdiFiltro.Cancelados ? "Cancelados" : "Vigentes y cancelados", UrlSin("Estatus")));
        if (!string.IsNullOrWhiteSpace(ClaveProdServ))
            chips.Add(new ChipFiltro($"Clave: {ClaveProdServ.Trim()}", UrlSin("Clave")));
        if (!string.IsNullOrWhiteSpace(Descripcion))
            chips.Add(new ChipFiltro($"Descripción: \"{Descripcion.Trim()}\"", UrlSin("Descripcion")));

        return chips;
    }

    private IReadOnlyList<TarjetaResumen> ArmarTarjetas(TarjetasConceptos? t)
    {
        // No cards are shown when there is no summary.
        if (t is null) return [];

        List<CifraTarjeta> cifras = [];
        // The issued figure is hidden when only received CFDI are shown, and the received figure
        // when only issued ones are shown.
        if (Sentido != SentidoFiltro.Recibidas)
            cifras.Add(new CifraTarjeta(Pesos(t.NetoEmitidasMxn), "Emitidos"));
        if (Sentido != SentidoFiltro.Emitidas)
            cifras.Add(new CifraTarjeta(Pesos(t.NetoRecibidasMxn), "Recibidos"));

        return
        [
            new TarjetaResumen("Partidas",
                [new CifraTarjeta(t.Partidas.ToString("N0", CultureInfo.CurrentCulture), "conceptos")], []),
            new TarjetaResumen("CFDI",
                [new CifraTarjeta(t.Cfdis.ToString("N0", CultureInfo.CurrentCulture), "distintos")], []),
            new TarjetaResumen("Totales MXN", cifras,
                [new DetalleTarjeta("Ingresos menos notas de crédito")],
                t.SinTipoCambio > 0 ? $"{t.SinTipoCambio:N0} partida(s) sin tipo de cambio: no se suman." : null)
        ];
    }

    /// <summary>
    /// Formats with a "$" sign and two decimals in the current culture.
    /// </summary>
    public static string Pesos(decimal v) => "$" + v.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Follows the same rules as `Dinero`, but a real amount becomes a cell that carries its
    /// numeric value for the spreadsheet.
    /// </summary>
    private static Core.Pdf.Celda ExcelMonto(decimal? mxn, decimal? origen) =>
        origen is null ? "—" : mxn is null ? "sin tipo de cambio" : new Core.Pdf.Celda($"${mxn.Value:N2}", mxn.Value);

    /// <summary>Una columna "Empresa" sólo cuando hay más de una y no se ha elegido una en concreto.</summary>
    private bool MostrarEmpresa => VariasEmpresas;

    /// <summary>
    /// Header order and cell order must match exactly. The Empresa column and its cell are both
    /// added only when `MostrarEmpresa` is true.
    /// </summary>
    private TablaPdf TablaPartidas(IReadOnlyList<PartidaConcepto> partidas)
    {
        List<string> col = ["Fecha"];
        if (MostrarEmpresa) col.Add("Empresa");
        col.AddRange(["Tipo", "Serie-folio", "UUID", "Sentido", "Cliente o proveedor", "Clave", "No. identificación",
            "Descripción", "Cantidad", "Unidad", "Valor unitario (MXN)", "Importe (MXN)", "Descuento (MXN)",
            "IVA trasladado (MXN)", "IEPS trasladado (MXN)", "ISR retenido (MXN)", "IVA retenido (MXN)", "Moneda"]);
        // Columns whose header contains "(MXN)", plus "Cantidad", are flagged as numeric, in the
        // same order as `col`.
        List<bool> numericas = col.Select(e => e.Contains("(MXN)") || e == "Cantidad").ToList();

        IReadOnlyList<IReadOnlyList<Core.Pdf.Celda>> filas = partidas.Select(p =>
        {
            // The date cell carries the text in day/month/year form plus the date value, so the
            // spreadsheet can treat it as a date.
            List<Core.Pdf.Celda> celdas = [new Core.Pdf.Celda(p.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), null, p.Fecha.Date)];
            if (MostrarEmpresa) celdas.Add(p.EmpresaRfc);
            // Plain strings go in as text cells. Missing product key and identification number
            // become empty strings, and blank currencies are written as "MXN".
            celdas.AddRange(
            [
                TipoTexto(p.TipoComprobante), SerieFolio(p.Serie, p.Folio), p.Uuid, p.Sentido,
                (p.RfcContraparte + " " + p.NombreContraparte).Trim(), p.ClaveProdServ ?? "",
                p.NoIdentificacion ?? "", p.Descripcion,
                new Core.Pdf.Celda(p.Cantidad.ToString("0.######", CultureInfo.InvariantCulture), p.Cantidad,
                    Formato: FormatoCantidad),
                (p.ClaveUnidad + " " + p.Unidad).Trim(),
                ExcelMonto(p.ValorUnitarioMxn, p.ValorUnitario), ExcelMonto(p.ImporteMxn, p.Importe),
                ExcelMonto(p.DescuentoMxn, p.Descuento), ExcelMonto(p.IvaTrasladadoMxn, p.IvaTrasladado),
                ExcelMonto(p.IepsTrasladadoMxn, p.IepsTrasladado), ExcelMonto(p.IsrRetenidoMxn, p.IsrRetenido),
                ExcelMonto(p.IvaRetenidoMxn, p.IvaRetenido), EsMxn(p.Moneda) ? "MXN" : p.Moneda
            ]);
            return celdas;
        }).ToList();

        return new TablaPdf("CFDI detallado", "Partidas de CFDI I, E y T; importes en MXN con el tipo de cambio del CFDI",
            col, numericas, filas);
    }

    private TablaPdf TablaGrupos(IReadOnlyList<GrupoProducto> grupos)
    {
        List<string> col = ["Sentido", "Clave", "Descripción", "Unidad"];
        if (Separar) col.Add("Cliente o proveedor");
        col.AddRange(["CFDI", "Cantidad", "Facturado (MXN)", "Notas de crédito (MXN)", "Neto (MXN)", "IVA trasladado (MXN)"]);
        // Here the "CFDI" count column is numeric as well.
        List<bool> numericas = col.Select(e => e.Contains("(MXN)") || e is "CFDI" or "Cantidad").ToList();

        IReadOnlyList<IReadOnlyList<Core.Pdf.Celda>> filas = grupos.Select(g =>
        {
            List<Core.Pdf.Celda> celdas =
            [
                g.Sentido, g.ClaveProdServ, g.Descripcion, g.ClaveUnidad ?? ""
            ];
            // The counterparty cell is added only when `Separar` is true, matching the optional
            // header column above.
            if (Separar) celdas.Add((g.RfcContraparte + " " + g.NombreContraparte).Trim());
            celdas.AddRange(
            [
                new Core.Pdf.Celda(g.Cfdis.ToString("N0", CultureInfo.InvariantCulture), g.Cfdis),
                new Core.Pdf.Celda(g.Cantidad.ToString("0.######", CultureInfo.InvariantCulture), g.Cantidad,
                    Formato: FormatoCantidad),
                new Core.Pdf.Celda($"${g.Facturado:N2}", g.Facturado),
                new Core.Pdf.Celda($"${g.Notas:N2}", g.Notas),
                new Core.Pdf.Celda($"${g.Neto:N2}", g.Neto),
                new Core.Pdf.Celda($"${g.IvaTrasladado:N2}", g.IvaTrasladado)
            ]);
            return celdas;
        }).ToList();

        return new TablaPdf("CFDI detallado", "Por producto o servicio; importes netos de descuento y en MXN",
            col, numericas, filas);
    }

    /// <summary>
    /// Adds a log entry and saves it at once. Any failure except cancellation is caught and
    /// ignored, so the export still returns the file.
    /// </summary>
    private async Task RegistrarAsync(int? empresaId, bool exito, string mensaje, CancellationToken ct)
    {
        try
        {
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                EmpresaId = empresaId,
                Tipo = TipoEvento.Error,
                Exito = exito,
                Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000]
            });
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }
}
