/*
 * Abstract Razor Pages base model that turns query-string values into a FiltroPendientes and uses
 * it to load pending items for the list, calendar or export. It also builds the links and
 * removable chips that reproduce or loosen that filter. Members that read the filter depend on
 * ArmarFiltro having built it from the bound properties and the Mexico-calendar day Hoy;
 * OnGetExportarAsync calls ArmarFiltro before loading. Componer then combines Filtro, Cifras and
 * EmpresasElegidas into FiltrosResumen, Tarjetas and ListaVacia. Subclasses supply the permitted
 * companies, page path, shown view and return route. POST handlers pass those companies to the
 * services, store the result message in TempData["Aviso"] and redirect to RutaVolver, logging any
 * failure other than cancellation.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Efos;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Anticipos;
using DescargaXML.Web.Pages.Reportes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Despacho;

/// <summary>
/// Base de las pantallas de pendientes: el despacho administrativo y el
/// trabajo del contador. Comparten el modelo, los filtros, las columnas y
/// las acciones; cada pantalla decide su alcance y en dónde aterrizan
/// las acciones (<see cref="RutaVolver"/>).
/// </summary>
public abstract class PaginaPendientesModel(
    ConsultaPendientes consulta,
    ServicioPendientes servicio,
    ServicioManuales manuales,
    ServicioHoras horas,
    IEmpresasDelUsuario mias,
    TimeProvider reloj,
    DetallePendientesLista detalleLista) : PageModel
{
    /// <summary>
    /// The primary-constructor parameters are kept in protected readonly fields so subclasses reach
    /// the same injected services the handlers below use.
    /// </summary>
    protected readonly ConsultaPendientes Consulta = consulta;
    protected readonly ServicioPendientes Servicio = servicio;
    protected readonly ServicioManuales Manuales = manuales;
    protected readonly ServicioHoras Horas = horas;
    protected readonly IEmpresasDelUsuario Mias = mias;
    protected readonly TimeProvider Reloj = reloj;
    protected readonly DetallePendientesLista DetalleLista = detalleLista;

    /// <summary>
    /// Generic notice put in TempData when an action throws; the exception itself goes only to the
    /// log through RegistrarFalla.
    /// </summary>
    protected const string AvisoFalla = "No se pudo aplicar; intenta de nuevo.";

    /// <summary>
    /// The view name actually rendered. ChipsFiltro compares it with "lista" and "columnas" to
    /// decide which state chips appear, and Componer uses it for the search-specific empty message
    /// and the "Quitar filtros" link.
    /// </summary>
    protected abstract string VistaMostrada { get; }

    /// <summary>
    /// Path prefix for every link built here; it is concatenated directly with "?" and a query
    /// string.
    /// </summary>
    protected abstract string RutaPagina { get; }

    /// <summary>
    /// Company ids the user may act on. OnPostAtenderAsync returns NotFound when the target company
    /// is not among them, and the other handlers pass the list to the services.
    /// </summary>
    protected abstract Task<IReadOnlyList<int>> EmpresasPermitidasAsync(CancellationToken ct);

    /// <summary>
    /// Route value handed to RedirectToPage after every POST handler, whether the action succeeded
    /// or failed.
    /// </summary>
    protected abstract object RutaVolver();

    /// <summary>
    /// Company ids for the export handler; returning null makes OnGetExportarAsync answer 404.
    /// </summary>
    protected abstract Task<IReadOnlyList<int>> IdsExportacionAsync(CancellationToken ct);

    /// <summary>
    /// Bound from repeated Tipos= parameters; an empty list means no type filter, which is what
    /// SinCategoria reports.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public List<TipoPendiente> Tipos { get; set; } = [];

    /// <summary>
    /// Raw state texts from the URL; EstadosElegidos drops the ones that are not keys of
    /// EstadosTexto.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public List<string> Estados { get; set; } = [];

    /// <summary>
    /// Filled by CargarVistaListaAsync from the query without the type filter, so every category
    /// stays visible while one is selected.
    /// </summary>
    public IReadOnlyList<CategoriaPendientes> Categorias { get; protected set; } = [];

    /// <summary>
    /// Filled by CargarVistaListaAsync from DetalleLista for the cards in Pendientes only.
    /// </summary>
    public IReadOnlyDictionary<int, DetalleRenglon> Detalles { get; protected set; } =
        new Dictionary<int, DetalleRenglon>();

    /// <summary>
    /// (year, month) pairs, newest first, built by CargarVistaListaAsync.
    /// </summary>
    public IReadOnlyList<(int, int)> PeriodosDisponibles { get; protected set; } = [];

    /// <summary>
    /// ChipsFiltro looks up a numeric Responsable here to show a name instead of "#id".
    /// </summary>
    public IReadOnlyList<CandidatoResponsable> Candidatos { get; protected set; } = [];

    /// <summary>
    /// Placeholder built with the server's DateTime.Today; ArmarFiltro replaces it using Hoy, so
    /// links built before that call reflect this default.
    /// </summary>
    public FiltroPendientes Filtro { get; protected set; } =
        FiltroPendientes.Crear(null, null, null, null, DateOnly.FromDateTime(DateTime.Today));

    /// <summary>
    /// Flattened from Grupos, so its order matches the grouped display.
    /// </summary>
    public IReadOnlyList<TarjetaPendiente> Pendientes { get; protected set; } = [];

    public IReadOnlyList<GrupoClasificacion> Grupos { get; protected set; } = [];

    public IReadOnlyList<ColumnaVista> Columnas { get; protected set; } = [];

    /// <summary>
    /// URL keys for each vencimiento range. Leer matches them ignoring case and Texto maps a value
    /// back to its key, so each value must appear exactly once for the round trip to stay stable.
    /// </summary>
    private static readonly (string Clave, RangoVencimiento Valor)[] RangosVence =
    [
        ("todos", RangoVencimiento.Todos),
        ("vencidos", RangoVencimiento.Vencidos),
        ("hoy", RangoVencimiento.Hoy),
        ("semana", RangoVencimiento.Semana),
        ("mes", RangoVencimiento.Mes),
        ("sin", RangoVencimiento.Sin),
    ];

    /// <summary>
    /// URL keys for the list states, read and written the same way as RangosVence.
    /// </summary>
    private static readonly (string Clave, EstadoLista Valor)[] EstadosTexto =
    [
        ("abiertos", EstadoLista.Abiertos),
        ("pospuestos", EstadoLista.Pospuestos),
        ("atendidos", EstadoLista.Atendidos),
        ("resueltos", EstadoLista.Resueltos),
    ];

    /// <summary>
    /// Each bit names one part of the query that ConsultaSin leaves out; bits combine with |. For
    /// example, Vencidos | Vence is 16 + 2048 = 2064 and drops both vencimiento parameters, while
    /// Nada (0) keeps everything.
    /// </summary>
    [Flags]
    public enum OmitirPendientes
    {
        Nada = 0,
        Empresas = 1 << 0,
        Tipos = 1 << 1,
        Severidad = 1 << 2,
        Responsable = 1 << 3,
        Vencidos = 1 << 4,
        VerPospuestos = 1 << 5,
        VerResueltos = 1 << 6,
        VenceEl = 1 << 7,
        Orden = 1 << 8,
        Buscar = 1 << 9,
        Prioritarios = 1 << 10,
        /// <summary>
        /// ConsultaSin drops Vence= when either this bit or Vencidos is set, so omitting Vencidos
        /// alone also removes an explicit Vence.
        /// </summary>
        Vence = 1 << 11,
        Estados = 1 << 12,
        /// <summary>
        /// Instead of removing Desde and Hasta, ConsultaSin rebuilds them from
        /// FiltroPendientes.Crear with no dates, giving the default range.
        /// </summary>
        Periodo = 1 << 13,
    }

    /// <summary>
    /// Placeholder until Componer replaces it with the real chips, the count of removable ones and
    /// RutaPagina.
    /// </summary>
    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new([], "dx-filtros", 0, false, "");

    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];

    /// <summary>
    /// Raw start of the range passed to FiltroPendientes.Crear; a valid Periodo overwrites it in
    /// ArmarFiltro.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Desde { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Hasta { get; set; }

    /// <summary>
    /// The chip shows Media as "media o más", Alta as "alta" and any other value as "baja o más".
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public SeveridadPendiente? Severidad { get; set; }

    /// <summary>
    /// Passed straight to the list and calendar queries and to EstadosEfectivos; a true value also
    /// yields a removable chip.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool VerPospuestos { get; set; }

    [BindProperty(SupportsGet = true)]
    public bool VerResueltos { get; set; }

    // Sinónimo de Vence=vencidos; un Vence explícito manda sobre este campo.
    [BindProperty(SupportsGet = true)]
    public bool Vencidos { get; set; }

    /// <summary>Rango de vencimiento en texto para la URL.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Vence { get; set; }

    /// <summary>Periodo "yyyy-MM" elegido en el cajón de Filtros: fija
    /// Desde y Hasta al mismo mes.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Periodo { get; set; }

    /// <summary>Últimos doce meses en orden descendente — el listado en chips.</summary>
    public IReadOnlyList<(string Clave, string Texto)> MesesLista
        => Enumerable.Range(0, 12)
            .Select(i => Hoy.AddMonths(-i))
            .Select(f => (
                Clave: $"{f.Year:D4}-{f.Month:D2}",
                Texto: MesCorto(f.Year * 100 + f.Month)))
            .ToList();

    /// <summary>Selector del periodo: los últimos doce meses y, si el rango
    /// elegido no está ahí (otro año, enero anterior), se cuela para que la
    /// página no muestre un periodo fantasma.</summary>
    public IReadOnlyList<(string Clave, string Texto)> MesesSelector
    {
        // Example: with a single-month filter on a month more than eleven months back, its
        // "yyyy-MM" key is missing from the twelve-month list, so it is added and the list
        // re-sorted. The zero-padded keys make an ordinal descending sort chronological.
        get
        {
            // Works on a new list, so adding the selected month never alters MesesLista, which is
            // rebuilt on every access anyway.
            var meses = MesesLista.ToList();
            // Only a single-month filter is added; a multi-month range is signalled through
            // RangoPropio instead.
            if (Filtro.DesdeClave == Filtro.HastaClave)
            {
                string clave = Filtro.DesdeTexto;
                if (meses.All(m => m.Clave != clave))
                {
                    // DesdeClave encodes year * 100 + month, which MesCorto splits back into the
                    // short label.
                    meses.Add((clave, MesCorto(Filtro.DesdeClave)));
                    meses = meses.OrderByDescending(m => m.Clave, StringComparer.Ordinal).ToList();
                }
            }
            return meses;
        }
    }

    /// <summary>True cuando el rango no es un solo mes ni los últimos
    /// doce meses.</summary>
    public bool RangoPropio
    {
        get
        {
            // A single month is never a custom range.
            if (Filtro.DesdeClave == Filtro.HastaClave) return false;
            // The default window runs from eleven months back through the current month; with
            // today in March, it starts in April of the previous year.
            var hace11 = Hoy.AddMonths(-11);
            // Starting at the window start counts as custom only when the end is not the current
            // month; any other start is custom.
            if (Filtro.DesdeClave == hace11.Year * 100 + hace11.Month)
                return Filtro.HastaClave != Hoy.Year * 100 + Hoy.Month;
            return true;
        }
    }

    /// <summary>Normaliza el periodo a clave válida o descarta el intento.</summary>
    private static string? MesValido(string? texto)
        => DateTime.TryParseExact(texto?.Trim(), "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var m)
            ? m.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>Busca el texto en la tabla, sin distinguir mayúsculas.</summary>
    private static T? Leer<T>((string Clave, T Valor)[] tabla, string? texto) where T : struct
    {
        // Null or blank text gives null, so a missing Vence leaves VenceExplicito null and
        // ArmarFiltro falls back to Vencidos.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // Trimmed before comparing, so " Hoy " matches the key "hoy".
        var clave = texto.Trim();
        foreach (var (nombre, valor) in tabla)
            if (string.Equals(nombre, clave, StringComparison.OrdinalIgnoreCase))
                return valor;
        // Unknown text is ignored (null) rather than treated as an error, so a mistyped URL value
        // simply has no effect.
        return null;
    }

    /// <summary>
    /// First throws when the value has no entry, so only values listed in the table may be passed.
    /// </summary>
    private static string Texto<T>((string Clave, T Valor)[] tabla, T valor) where T : struct
        => tabla.First(x => x.Valor.Equals(valor)).Clave;

    /// <summary>
    /// Canonical URL text for a range, used by the link builders and RutaFiltros.
    /// </summary>
    public static string TextoVence(RangoVencimiento rango) => Texto(RangosVence, rango);

    public static string TextoEstado(EstadoLista estado) => Texto(EstadosTexto, estado);

    /// <summary>El rango de vencimiento elegido en la URL, si es uno conocido.</summary>
    public RangoVencimiento? VenceExplicito => Leer(RangosVence, Vence);

    /// <summary>Estados de la lista en el orden de la vida del pendiente,
    /// no de la URL: el chip sale igual se hayan elegido al revés.</summary>
    public IReadOnlyList<EstadoLista> EstadosElegidos
        => Estados.Select(e => Leer(EstadosTexto, e)).Where(e => e.HasValue).Select(e => e!.Value)
            .Distinct().OrderBy(e => e).ToList();

    /// <summary>True cuando el filtro no trae tipos.</summary>
    public bool SinCategoria => Tipos.Count == 0;

    /// <summary>Resalta la categoría que el filtro tiene puesta ahora.</summary>
    public bool CategoriaActiva(CategoriaPendientes c)
        => new HashSet<TipoPendiente>(Tipos).SetEquals(c.Tipos);

    /// <summary>El enlace de una categoría: la misma consulta, con su grupo
    /// de tipos en lugar de los que traía el filtro.</summary>
    public string UrlCategoria(CategoriaPendientes? c, IEnumerable<int>? empresaIds)
        => RutaPagina + "?" + ConsultaSin(OmitirPendientes.Tipos, empresaIds, "lista")
           + (c is null ? "" : string.Concat(c.Tipos.Select(t => "&Tipos=" + Uri.EscapeDataString(t.ToString()))));

    /// <summary>Columna de orden elegida en los encabezados.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Orden { get; set; }

    /// <summary>
    /// Only "desc", in any case, counts as descending; any other value or none means ascending.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Dir { get; set; }

    public bool Descendente => string.Equals(Dir, "desc", StringComparison.OrdinalIgnoreCase);

    /// <summary>El orden para los enlaces: "urgencia" tal cual, lo demás
    /// normalizado.</summary>
    public string? OrdenParametro
        => string.Equals(Orden, "urgencia", StringComparison.OrdinalIgnoreCase)
            ? "urgencia"
            : OrdenPendientes.Normalizar(Orden);

    /// <summary>Si la consulta dijo en qué orden quería los pendientes.</summary>
    public bool OrdenExplicito => !string.IsNullOrEmpty(OrdenParametro);

    /// <summary>Vista principal de Pendientes/Despacho: Resumen, Lista, Calendario o Columnas.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Vista { get; set; }

    /// <summary>Mes del Calendario, en formato "yyyy-MM"; vacío significa el mes actual.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Mes { get; set; }

    /// <summary>Fecha de vencimiento exacta elegida desde el Calendario.</summary>
    [BindProperty(SupportsGet = true)]
    public DateOnly? VenceEl { get; set; }

    /// <summary>Responsable del filtro en el alcance Todos: "sin" para
    /// los pendientes sin responsable, o el Id del contador.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Responsable { get; set; }

    /// <summary>El alcance de las pantallas que lo permiten:
    /// "mios" los míos, "todos" la cartera.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Alcance { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? Atender { get; set; }

    /// <summary>
    /// Accepted scopes; matching ignores case and returns the lowercase form from this array.
    /// </summary>
    private static readonly string[] Alcances = ["mios", "todos"];

    /// <summary>El alcance en uso. Sin alcance en la URL decide el rol:
    /// el contador abre de lo suyo y los demás, de la cartera.</summary>
    public string AlcanceActual
    {
        get
        {
            if (Alcances.FirstOrDefault(a => string.Equals(a, Alcance, StringComparison.OrdinalIgnoreCase)) is { } hecho)
                return hecho;
            return HttpContext is not null && RolActual.De(HttpContext) == RolUsuario.Contador ? "mios" : "todos";
        }
    }

    /// <summary>True si la URL traía el alcance; falso cuando solo tomó el
    /// valor por omisión.</summary>
    public bool AlcanceExplicito
        => Alcances.Any(a => string.Equals(a, Alcance, StringComparison.OrdinalIgnoreCase));

    /// <summary>Si el usuario actual es administrador.</summary>
    public bool EsAdministrador
        => HttpContext is not null && RolActual.EsAdministrador(HttpContext);

    /// <summary>
    /// Notice text the page shows; subclasses set it.
    /// </summary>
    public string? Aviso { get; protected set; }

    /// <summary>
    /// Null whenever Componer is told there is data; otherwise holds the empty-state message and
    /// its action link.
    /// </summary>
    public ListaVaciaModel? ListaVacia { get; protected set; }

    /// <summary>
    /// ArmarFiltro replaces this with BusquedaPendientes.Normalizar's result, and the link builders
    /// normalize again and omit the parameter when that yields null.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Buscar { get; set; }

    /// <summary>Filtro "Por atender primero".</summary>
    [BindProperty(SupportsGet = true)]
    public bool Prioritarios { get; set; }

    /// <summary>Hoy en calendario de México.</summary>
    public DateOnly Hoy => VentanaPendientes.HoyMexico(Reloj);

    /// <summary>Mañana en calendario de México: las fechas de este filtro
    /// se capturan y se mandan en hora de México.</summary>
    public DateOnly Manana => Hoy.AddDays(1);

    /// <summary>El instante actual en UTC.</summary>
    public DateTime AhoraUtc => Reloj.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Fixed value exposed to the page for bulk selection.
    /// </summary>
    public int MaximoMasivo => 500;

    /// <summary>Las empresas en las que el usuario puede crear un
    /// pendiente; cada pantalla da las suyas.</summary>
    public virtual IReadOnlyList<Empresa> EmpresasParaNuevo => [];

    /// <summary>La vista pedida si es válida; si no, la de omisión.
    /// Cada subclase declara sus vistas válidas y su omisión.</summary>
    protected static string NormalizarVista(string? vista, string[] permitidas, string porOmision)
        => permitidas.FirstOrDefault(x => string.Equals(x, vista, StringComparison.OrdinalIgnoreCase)) ?? porOmision;

    /// <summary>
    /// Set by CargarCalendarioAsync for MesVisible with the current filter.
    /// </summary>
    public CalendarioVista? Calendario { get; protected set; }

    /// <summary>El mes que muestra el calendario: el pedido, o el actual
    /// cuando el texto vino vacío o no es un mes.</summary>
    public DateOnly MesVisible
        => DateTime.TryParseExact(Mes, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var m) && m.Year is >= 2000 and <= 2100
            ? new DateOnly(m.Year, m.Month, 1)
            : new DateOnly(Hoy.Year, Hoy.Month, 1);

    /// <summary>
    /// Resolves the logger factory from the request services on each call; when HttpContext or the
    /// service is missing the null-conditional chain logs nothing and throws nothing.
    /// </summary>
    protected void RegistrarFalla(Exception ex)
        => HttpContext?.RequestServices?.GetService<ILoggerFactory>()
            ?.CreateLogger("DescargaXML.Web.Pages.Despacho")
            .LogError(ex, "Falló una acción sobre pendientes.");

    /// <summary>La consulta del filtro actual con el alcance dado (o el
    /// actual) y las empresas elegidas.</summary>
    public string ConsultaEnlace(IEnumerable<int>? empresaIds, string? alcance = null)
    {
        // Desde and Hasta come from Filtro's normalized texts rather than the raw properties.
        // Unlike ConsultaSin, this query never carries Vista, Mes, VerPospuestos, VerResueltos or
        // VenceEl.
        var palabras = new List<string>
        {
            "Desde=" + Uri.EscapeDataString(Filtro.DesdeTexto),
            "Hasta=" + Uri.EscapeDataString(Filtro.HastaTexto),
        };
        palabras.AddRange(Tipos.Select(t => "Tipos=" + Uri.EscapeDataString(t.ToString())));
        if (Severidad is { } s) palabras.Add("Severidad=" + Uri.EscapeDataString(s.ToString()));
        if (!string.IsNullOrEmpty(Responsable)) palabras.Add("Responsable=" + Uri.EscapeDataString(Responsable));
        // Alcance is always written, even when it is only the role default, so a followed link
        // keeps the same scope.
        palabras.Add("Alcance=" + (alcance ?? AlcanceActual));
        if (Vencidos) palabras.Add("Vencidos=true");
        // Both Vencidos and Vence may be written; ArmarFiltro lets Vence win when both come back.
        if (VenceExplicito is { } v) palabras.Add("Vence=" + TextoVence(v));
        // States go out deduplicated and in enum order, whatever order the URL had.
        palabras.AddRange(EstadosElegidos.Select(e => "Estados=" + TextoEstado(e)));
        if (BusquedaPendientes.Normalizar(Buscar) is { } q) palabras.Add("Buscar=" + Uri.EscapeDataString(q));
        if (Prioritarios) palabras.Add("Prioritarios=true");
        if (OrdenParametro is { } orden) palabras.Add("Orden=" + orden);
        if (Descendente) palabras.Add("Dir=desc");
        // One EmpresaIds= per id; a null sequence adds none.
        if (empresaIds is not null) palabras.AddRange(empresaIds.Select(e => $"EmpresaIds={e}"));
        // Returns the query without a leading "?"; callers prepend the path and the separator.
        return string.Join("&", palabras);
    }

    /// <summary>La misma consulta menos lo que el chip de omitir pide sacarle.</summary>
    public string ConsultaSin(OmitirPendientes o, IEnumerable<int>? empresaIds, string? vista = null)
    {
        // True when the caller's flags include the given bit.
        bool Omite(OmitirPendientes x) => (o & x) != 0;
        // Omitting Periodo swaps in a default filter built for Hoy, so the removal link returns to
        // the default date range.
        FiltroPendientes baseFiltro = Omite(OmitirPendientes.Periodo)
            ? FiltroPendientes.Crear(null, null, null, null, Hoy)
            : Filtro;
        var palabras = new List<string>
        {
            "Desde=" + Uri.EscapeDataString(baseFiltro.DesdeTexto),
            "Hasta=" + Uri.EscapeDataString(baseFiltro.HastaTexto),
        };
        if (!Omite(OmitirPendientes.Tipos))
            palabras.AddRange(Tipos.Select(t => "Tipos=" + Uri.EscapeDataString(t.ToString())));
        if (!Omite(OmitirPendientes.Severidad) && Severidad is { } s)
            palabras.Add("Severidad=" + Uri.EscapeDataString(s.ToString()));
        if (!Omite(OmitirPendientes.Responsable) && !string.IsNullOrEmpty(Responsable))
            palabras.Add("Responsable=" + Uri.EscapeDataString(Responsable));
        // Alcance is never omitted, so removing chips keeps the current scope.
        palabras.Add("Alcance=" + AlcanceActual);
        if (!Omite(OmitirPendientes.Empresas) && empresaIds is not null)
            palabras.AddRange(empresaIds.Select(e => $"EmpresaIds={e}"));
        // Vista nueva (p. ej. al cambiar de pestaña del Despacho) no debe perder
        // el resto de los filtros capturados por el usuario.
        var v = vista ?? Vista;
        // The vista argument wins over the bound Vista; with neither set, no Vista= is written and
        // the page uses its own default.
        if (!string.IsNullOrEmpty(v))
            palabras.Add("Vista=" + Uri.EscapeDataString(v));
        // Mes is kept on every link; no flag removes it.
        if (!string.IsNullOrEmpty(Mes))
            palabras.Add("Mes=" + Uri.EscapeDataString(Mes));
        if (!Omite(OmitirPendientes.VerPospuestos) && VerPospuestos) palabras.Add("VerPospuestos=true");
        if (!Omite(OmitirPendientes.VerResueltos) && VerResueltos) palabras.Add("VerResueltos=true");
        // Written as yyyy-MM-dd, the same form RutaFiltros uses.
        if (!Omite(OmitirPendientes.VenceEl) && VenceEl is { } d) palabras.Add($"VenceEl={d:yyyy-MM-dd}");
        if (!Omite(OmitirPendientes.Vencidos) && Vencidos) palabras.Add("Vencidos=true");
        // Written only when neither flag is set, matching the vencimiento chip that passes both.
        if (!Omite(OmitirPendientes.Vence) && !Omite(OmitirPendientes.Vencidos)
            && VenceExplicito is { } v2) palabras.Add("Vence=" + TextoVence(v2));
        if (!Omite(OmitirPendientes.Estados))
            palabras.AddRange(EstadosElegidos.Select(e => "Estados=" + TextoEstado(e)));
        if (!Omite(OmitirPendientes.Buscar) && BusquedaPendientes.Normalizar(Buscar) is { } q)
            palabras.Add("Buscar=" + Uri.EscapeDataString(q));
        if (!Omite(OmitirPendientes.Prioritarios) && Prioritarios) palabras.Add("Prioritarios=true");
        // Orden and Dir are kept or dropped together.
        if (!Omite(OmitirPendientes.Orden))
        {
            if (OrdenParametro is { } orden) palabras.Add("Orden=" + orden);
            if (Descendente) palabras.Add("Dir=desc");
        }
        return string.Join("&", palabras);
    }

    /// <summary>
    /// Selected companies for the company chip; empty unless a subclass overrides it.
    /// </summary>
    protected virtual IReadOnlyList<int> EmpresasElegidas => [];

    /// <summary>
    /// When null, Componer builds no summary cards.
    /// </summary>
    public CifrasDespacho? Cifras { get; protected set; }

    /// <summary>
    /// Clicking the column already sorted ascending adds Dir=desc; any other click sorts ascending.
    /// With Orden on that column and Dir=desc, the next link has no Dir and returns to ascending.
    /// </summary>
    public string UrlOrden(string columna, IEnumerable<int>? empresaIds)
        => RutaPagina + "?" + ConsultaSin(OmitirPendientes.Orden, empresaIds)
           + "&Orden=" + columna + (columna == OrdenPendientes.Normalizar(Orden) && !Descendente ? "&Dir=desc" : "");

    /// <summary>
    /// Keeps every filter and adds handler=Exportar, which routes to OnGetExportarAsync; formats
    /// other than pdf or xlsx get 400.
    /// </summary>
    public string UrlExportar(string formato, IEnumerable<int>? empresaIds)
        => RutaPagina + "?" + ConsultaSin(OmitirPendientes.Nada, empresaIds) + "&handler=Exportar&formato=" + formato;

    /// <summary>aria-sort vigente de una columna: solo se anuncia donde hay
    /// orden, que es donde el filtro tiene algo que decir.</summary>
    public string? AriaSort(string columna)
        => columna != OrdenPendientes.Normalizar(Orden) ? null : (Descendente ? "descending" : "ascending");

    /// <summary>Una cápsula por cada filtro puesto, cada una con la URL que
    /// lo quita. El chip de un rango de fechas no se puede quitar.</summary>
    protected List<ChipFiltro> ChipsFiltro(IEnumerable<int>? empresaIds)
    {
        // Materialized once because every removal link below enumerates the ids again.
        var ids = empresaIds?.ToList();
        // Builds the URL that removes the given part of the filter.
        string Leer(OmitirPendientes o)
            => RutaPagina + "?" + ConsultaSin(o, ids);
        // A single month can be removed, which resets to the default range; a multi-month range
        // gets a null URL and stays fixed.
        var chips = new List<ChipFiltro>
        {
            Filtro.DesdeClave == Filtro.HastaClave
                ? new("Periodo: " + MesCorto(Filtro.DesdeClave), Leer(OmitirPendientes.Periodo))
                : new("Periodo: " + Filtro.DesdeTexto + " – " + Filtro.HastaTexto, null),
        };
        var elegidas = EmpresasElegidas;
        // With one company the chip shows its RFC from EmpresasParaNuevo, or "#id" when it is not
        // listed there; with several, only the count.
        if (elegidas.Count > 0)
            chips.Add(new(elegidas.Count == 1
                ? "Empresa: " + (EmpresasParaNuevo.FirstOrDefault(e => e.Id == elegidas[0])?.Rfc ?? "#" + elegidas[0])
                : $"Empresas: {elegidas.Count}",
                Leer(OmitirPendientes.Empresas)));
        if (Tipos.Count > 0)
            chips.Add(new("Tipo: " + string.Join(", ", Tipos.Select(VistaPendientes.NombreTipo)),
                Leer(OmitirPendientes.Tipos)));
        if (Severidad is { } severidad)
            chips.Add(new("Severidad: " + severidad switch
            {
                SeveridadPendiente.Media => "media o más",
                SeveridadPendiente.Alta => "alta",
                _ => "baja o más",
            }, Leer(OmitirPendientes.Severidad)));
        if (AlcanceActual == "todos" && !string.IsNullOrEmpty(Responsable))
        {
            // "sin" has a fixed label; any other value starts as null and is resolved below.
            string quien = Responsable == "sin" ? "sin responsable" : null!;
            if (quien is null)
            {
                // A numeric value is looked up in Candidatos by Id; a non-numeric value or one
                // with no match is shown as "#" plus the raw text.
                int? rid = int.TryParse(Responsable, out int parsed) ? parsed : null;
                var p = rid is not null ? Candidatos.FirstOrDefault(c => c.Id == rid) : null;
                quien = p?.Nombre ?? "#" + Responsable;
            }
            chips.Add(new("Responsable: " + quien, Leer(OmitirPendientes.Responsable)));
        }
        // The list view shows vencimiento and state chips; other views show simpler toggles.
        if (VistaMostrada == "lista")
        {
            // Removing this chip drops both Vencidos and Vence, since either can produce the
            // range.
            if (Filtro.Vence != RangoVencimiento.Todos)
                chips.Add(new("Vencimiento: " + TextoVencimiento(Filtro.Vence),
                    Leer(OmitirPendientes.Vencidos | OmitirPendientes.Vence)));
            // The state chip gets a removal link only when the URL changed the states; with
            // defaults it still lists them but cannot be removed.
            bool estadoFuera = EstadosElegidos.Count > 0 || VerPospuestos || VerResueltos;
            // The states the query actually uses, in enum order, so the chip text does not depend
            // on URL order.
            var estados = ConsultaPendientes.EstadosEfectivos(Filtro, VerPospuestos, VerResueltos)
                .OrderBy(e => e);
            chips.Add(new("Estado: " + string.Join(", ", estados.Select(TextoEstado)),
                estadoFuera ? Leer(OmitirPendientes.VerPospuestos | OmitirPendientes.VerResueltos | OmitirPendientes.Estados) : null));
        }
        else
        {
            // The "Vencidos" toggle chip appears only in the columnas view.
            if (Filtro.SoloVencidos && VistaMostrada == "columnas") chips.Add(new("Vencidos",
                Leer(OmitirPendientes.Vencidos | OmitirPendientes.Vence)));
            if (VerPospuestos) chips.Add(new("Con pospuestos", Leer(OmitirPendientes.VerPospuestos)));
            if (VerResueltos) chips.Add(new("Con resueltos y cerrados", Leer(OmitirPendientes.VerResueltos)));
        }
        // Formatted dd/MM/yyyy for display, while the URL uses yyyy-MM-dd.
        if (VenceEl is { } dia)
            chips.Add(new($"Vencen el {dia:dd/MM/yyyy}", Leer(OmitirPendientes.VenceEl)));
        if (BusquedaPendientes.Normalizar(Buscar) is { } q)
            chips.Add(new("Búsqueda: «" + q + "»", Leer(OmitirPendientes.Buscar)));
        // Chip for the "atender primero" filter, removed through the Prioritarios flag.
        if (Prioritarios)
            chips.Add(new("Solo atender primero", Leer(OmitirPendientes.Prioritarios)));
        // The period chip is always first; the others follow in a fixed order.
        return chips;
    }

    /// <summary>Arma los chips, las tarjetas que cuadran con ellos y el
    /// aviso de lista vacía.</summary>
    protected void Componer(IEnumerable<int>? empresaIds, bool hayDatos)
    {
        // Materialized once for the chips, the card links and the empty-state links.
        var ids = empresaIds?.ToList();
        var chips = ChipsFiltro(ids);
        // Number of removable chips; it goes into FiltrosResumen and decides whether the empty
        // state offers "Quitar filtros".
        var conUrl = chips.Count(c => c.UrlQuitar is not null);
        FiltrosResumen = new(chips, "dx-filtros", conUrl, false, RutaPagina);
        // Card links always drop VenceEl and force the lista view before appending the card's own
        // extra query.
        Tarjetas = Cifras is { } c
            ? TarjetasDespacho.Armar(c, this is IndexModel, AlcanceActual == "todos",
                (omite, extra) => RutaPagina + "?" + ConsultaSin(omite | OmitirPendientes.VenceEl, ids, "lista") + "&" + extra)
            : [];
        // The cases are checked in order: data gives no message; otherwise the resumen view of
        // IndexModel without companies, then a search in the list, then any removable filter (its
        // link keeps only Vista), and finally the all-clear message linking to resolved items.
        ListaVacia = hayDatos ? null
            : this is IndexModel { VistaActual: "resumen" } && EmpresasParaNuevo.Count == 0
                ? new("No tienes empresas asignadas", "Pide a un administrador que te asigne empresas en Asignación.", "Ir a Inicio", "/")
            : Buscar is not null && VistaMostrada == "lista"
                ? new("Ningún pendiente coincide con «" + Buscar + "»",
                    "Revisa lo escrito o quita la búsqueda.", "Quitar búsqueda", RutaPagina + "?" + ConsultaSin(OmitirPendientes.Buscar, ids))
            : conUrl > 0
                ? new("Ningún pendiente coincide con estos filtros", "Quita algún filtro o amplía el periodo.",
                    "Quitar filtros", RutaPagina + "?Vista=" + Uri.EscapeDataString(VistaMostrada))
                : new("En orden: no hay pendientes abiertos", "Cuando aparezca algo por atender lo verás aquí.",
                    "Ver resueltos", RutaPagina + "?" + ConsultaSin(OmitirPendientes.Nada, ids, "lista") + "&VerResueltos=true");
    }

    /// <summary>La consulta con el alcance cambiado y la vista de la
    /// página conservada.</summary>
    public string ConsultaConAlcance(string alcance, IEnumerable<int>? empresaIds)
        => ConsultaEnlace(empresaIds, alcance)
           + (string.IsNullOrEmpty(Vista) ? "" : "&Vista=" + Uri.EscapeDataString(Vista));

    /// <summary>
    /// The key is year * 100 + month, so 202411 gives index 10 and "nov 2024"; a month part outside
    /// 1 to 12 would index outside the array.
    /// </summary>
    private static string MesCorto(int clave)
        => $"{MesesCortos[(clave % 100) - 1]} {clave / 100}";

    private static readonly string[] MesesCortos =
        ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];

    private static string TextoVencimiento(RangoVencimiento rango) => rango switch
    {
        RangoVencimiento.Vencidos => "vencidos",
        RangoVencimiento.Hoy => "hoy",
        RangoVencimiento.Semana => "esta semana",
        RangoVencimiento.Mes => "este mes",
        RangoVencimiento.Sin => "sin vencimiento",
        _ => "todos",
    };

    protected async Task<IReadOnlyList<TarjetaPendiente>> CargarListaAsync(IReadOnlyList<int> ids, CancellationToken ct)
    {
        // One query with the full filter, then ordering by the raw Orden and direction.
        var tarjetas = await Consulta.ListaAsync(ids, Filtro, VerPospuestos, VerResueltos, VenceEl, Hoy, ct);
        return OrdenPendientes.Aplicar(tarjetas, Orden, Descendente);
    }

    /// <summary>Arma, en la consulta compartida, los insumos de la vista
    /// Lista: las categorías de la consulta sin tipos y la división del
    /// resultado en el filtro real.</summary>
    protected async Task CargarVistaListaAsync(IReadOnlyList<int> ids, CancellationToken ct)
    {
        // El catálogo de categorías sale del resultado sin el filtro de
        // tipos: al filtrar por un tipo los chips siguen mostrando las
        // demás categorías.
        var sinTipos = await Consulta.ListaAsync(
            ids, Filtro with { Tipos = [] }, VerPospuestos, VerResueltos, VenceEl, Hoy, ct);
        // Categories come from the result without the type filter.
        Categorias = ConsultaPendientes.Categorias(sinTipos);

        // The type filter is applied in memory to that same result, so one query serves both the
        // category chips and the list.
        var paraMostrar = Filtro.Tipos.Count == 0
            ? sinTipos
            : sinTipos.Where(t => Filtro.Tipos.Contains(t.Tipo)).ToList();
        // Ordered first, then grouped by classification; Pendientes is flattened from the groups
        // so its order matches the display.
        Grupos = OrdenPendientes.PorClasificacion(OrdenPendientes.Aplicar(paraMostrar, Orden, Descendente));
        Pendientes = Grupos.SelectMany(g => g.Tarjetas).ToList();

        // Details are read only for the cards shown, not for the whole unfiltered result.
        Detalles = await DetalleLista.LeerAsync(Pendientes, ct);

        // Los periodos disponibles juntan los que arrojó la consulta y el
        // periodo elegido aunque hoy no traiga nada.
        var periodos = new HashSet<(int, int)>();
        // Cards without a year or period, or with a period outside 1 to 12, add no entry.
        foreach (var t in sinTipos)
            if (t.Ejercicio is { } ej && t.Periodo is { } periodo && periodo is >= 1 and <= 12)
                periodos.Add((ej, periodo));
        // A single-month filter adds its own month even when no card falls in it; key 202403 gives
        // (2024, 3).
        if (Filtro.DesdeClave == Filtro.HastaClave)
            periodos.Add((Filtro.DesdeClave / 100, Filtro.DesdeClave % 100));
        // Newest year first, then newest month within each year.
        PeriodosDisponibles = periodos
            .OrderByDescending(p => p.Item1)
            .ThenByDescending(p => p.Item2)
            .ToList();
    }

    /// <summary>El calendario del mes visible con el filtro actual.</summary>
    protected async Task CargarCalendarioAsync(IReadOnlyList<int> ids, CancellationToken ct)
    {
        // Text that is not "yyyy-MM", or a year outside 2000 to 2100, falls back to the current
        // month.
        var m = MesVisible;
        Calendario = await Consulta.CalendarioAsync(ids, Filtro, m.Year, m.Month, Hoy, ct);
    }

    /// <summary>Quién manda en las acciones: el usuario que está operando.</summary>
    protected UsuarioAccion Usuario
    {
        get
        {
            // The id comes from the signed-in user and the name from the identity, or empty when
            // there is none.
            var id = UsuarioActual.Id(User);
            var nombre = User.Identity?.Name ?? "";
            return new(id, nombre);
        }
    }

    /// <summary>
    /// Without a user id the list is empty and Mias is never called.
    /// </summary>
    protected async Task<IReadOnlyList<int>> MisEmpresasAsync(CancellationToken ct)
        => UsuarioActual.Id(User) is { } id ? await Mias.IdsAsync(id, ct) : [];

    /// <summary>Arma el filtro a partir de lo que llegó en la URL.</summary>
    protected void ArmarFiltro()
    {
        // Normalized in place, so the links, chips and ListaVacia all see the same search text.
        Buscar = BusquedaPendientes.Normalizar(Buscar);
        // A valid Periodo sets both ends to that month; a present but blank Periodo clears both
        // ends to the defaults; invalid non-blank text is ignored and leaves Desde and Hasta as
        // they came.
        if (MesValido(Periodo) is { } mes)
            Desde = Hasta = mes;
        else if (Periodo is not null && string.IsNullOrWhiteSpace(Periodo))
            Desde = Hasta = null;
        var vence = VenceExplicito ?? (Vencidos ? RangoVencimiento.Vencidos : RangoVencimiento.Todos);
        // Null when no valid state was chosen, rather than an empty set.
        IReadOnlySet<EstadoLista>? estados = EstadosElegidos.Count > 0
            ? new HashSet<EstadoLista>(EstadosElegidos)
            : null;
        Filtro = FiltroPendientes.Crear(Desde, Hasta, Tipos, Severidad, Hoy) with
        {
            SoloVencidos = vence == RangoVencimiento.Vencidos,
            Vence = vence,
            Estados = estados,
            Buscar = Buscar,
            SoloPrioritarios = Prioritarios,
            Responsable = AlcanceActual == "mios"
                ? FiltroResponsable.De(UsuarioActual.Id(User) ?? -1)
                : FiltroResponsable.Leer(Responsable),
        };
    }

    /// <summary>
    /// Passed to the PDF and Excel builders together with the rows.
    /// </summary>
    protected virtual bool ConEmpresa => true;

    /// <summary>
    /// Title handed to the export builders.
    /// </summary>
    protected virtual string TituloExportacion => "Pendientes";

    /// <summary>
    /// When set, it is added to the export subtitle and file name.
    /// </summary>
    protected virtual string? RfcExportacion => null;

    public async Task<IActionResult> OnGetExportarAsync(string? formato, CancellationToken ct)
    {
        // Trimmed and lowercased, so " PDF" is accepted.
        var f = formato?.Trim().ToLowerInvariant();
        // Any format other than pdf or xlsx returns 400 before any data is read.
        if (f is not ("pdf" or "xlsx")) return BadRequest();
        var ids = await IdsExportacionAsync(ct);
        // A null id list becomes 404.
        if (ids is null) return NotFound();
        // The export runs on its own request, so the filter must be rebuilt from the URL before
        // loading.
        ArmarFiltro();
        // Sorted with Orden and then grouped by classification, matching the row order of the list
        // view.
        var tarjetas = OrdenPendientes.PorClasificacion(await CargarListaAsync(ids, ct))
            .SelectMany(g => g.Tarjetas).ToList();
        var detalles = await DetalleLista.LeerAsync(tarjetas, ct);
        var partes = new List<string>();
        if (RfcExportacion is { } rfc) partes.Add("RFC " + rfc);
        // Only the chip texts go into the subtitle; their removal URLs are unused here.
        partes.AddRange(ChipsFiltro(ids).Select(c => c.Texto));
        // Generation time converted from UTC to Mexico time and formatted with the es-MX culture.
        partes.Add("Generado " + HoraMexico.DesdeUtc(AhoraUtc)
            .ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("es-MX")));
        var subtitulo = string.Join(" · ", partes);
        // Named "pendientes", then "-RFC" when there is one, then today's Mexico date as
        // yyyy-MM-dd.
        var nombre = $"pendientes{(RfcExportacion is null ? "" : "-" + RfcExportacion)}-{Hoy:yyyy-MM-dd}";
        // The PDF is built from the same rows, details and subtitle as the Excel workbook.
        if (f == "pdf")
            return File(GeneradorPdfReporte.Generar(
                    ExportacionPendientes.Pdf(tarjetas, detalles, ConEmpresa, TituloExportacion, subtitulo)),
                "application/pdf", nombre + ".pdf");
        // A workbook with a single sheet named "Pendientes".
        return File(GeneradorExcelReporte.GenerarHojas(
                [("Pendientes", ExportacionPendientes.Excel(tarjetas, detalles, ConEmpresa, TituloExportacion, subtitulo))]),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", nombre + ".xlsx");
    }

    public async Task<IActionResult> OnPostAtenderAsync(int empresaId, int pendienteId, AccionPendiente accion,
        string? texto, DateOnly? posponerHasta, int? nuevoResponsableId, CancellationToken ct)
    {
        // The company check runs before the try, so a company outside the permitted list returns
        // 404 without setting a notice.
        var permitidas = await EmpresasPermitidasAsync(ct);
        if (!permitidas.Contains(empresaId)) return NotFound();
        try
        {
            // Each action goes to its service method; an unrecognized value yields an unsuccessful
            // result with its own message instead of throwing.
            var resultado = accion switch
            {
                AccionPendiente.Comentar => await Servicio.ComentarAsync(empresaId, pendienteId, Usuario, texto, ct),
                AccionPendiente.Posponer => await Servicio.PosponerAsync(empresaId, pendienteId, Usuario, posponerHasta, texto, ct),
                AccionPendiente.QuitarAplazamiento => await Servicio.QuitarAplazamientoAsync(empresaId, pendienteId, Usuario, ct),
                AccionPendiente.Resolver => await Servicio.ResolverAsync(empresaId, pendienteId, Usuario, texto, ct),
                AccionPendiente.Reabrir => await Servicio.ReabrirAsync(empresaId, pendienteId, Usuario, texto, ct),
                AccionPendiente.Reasignar => await Servicio.ReasignarUnoAsync(empresaId, pendienteId, nuevoResponsableId, Usuario, texto, ct),
                _ => new ResultadoAccion(false, "Acción no reconocida."),
            };
            // Kept in TempData so the notice survives the redirect and shows on the next GET.
            TempData["Aviso"] = resultado.Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and replaced by the generic notice;
            // cancellation propagates.
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        // Always redirects, even after a failure, so a page reload does not repost the action.
        return RedirectToPage(RutaVolver());
    }

    /// <summary>
    /// No per-item check here: the permitted companies go to the service with the selection.
    /// Reasignar uses nuevoResponsableId; the other actions use posponerHasta.
    /// </summary>
    public async Task<IActionResult> OnPostMasivoAsync(List<int> seleccion, AccionPendiente accion, string? texto,
        DateOnly? posponerHasta, int? nuevoResponsableId, CancellationToken ct)
    {
        try
        {
            var permitidas = await EmpresasPermitidasAsync(ct);
            var resultado = accion == AccionPendiente.Reasignar
                ? await Servicio.ReasignarAsync(permitidas, seleccion, nuevoResponsableId, Usuario, texto, ct)
                : await Servicio.AplicarMasivoAsync(permitidas, seleccion, accion, Usuario, texto, posponerHasta, ct);
            TempData["Aviso"] = resultado.Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        return RedirectToPage(RutaVolver());
    }

    /// <summary>
    /// The chosen company travels inside DatosManual, and the permitted list is passed alongside it
    /// to CrearAsync.
    /// </summary>
    public async Task<IActionResult> OnPostNuevoManualAsync(int nuevoEmpresaId, string? nuevoTitulo,
        string? nuevoDescripcion, DateOnly? nuevoVence, SeveridadPendiente nuevoSeveridad, CancellationToken ct)
    {
        try
        {
            var resultado = await Manuales.CrearAsync(await EmpresasPermitidasAsync(ct),
                new DatosManual(nuevoEmpresaId, nuevoTitulo, nuevoDescripcion, nuevoVence, nuevoSeveridad), Usuario, ct);
            TempData["Aviso"] = resultado.Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        return RedirectToPage(RutaVolver());
    }

    /// <summary>
    /// The company field of DatosManual is 0 here; EditarAsync gets the pendienteId and the
    /// permitted companies separately.
    /// </summary>
    public async Task<IActionResult> OnPostEditarManualAsync(int pendienteId, string? manualTitulo,
        string? manualDescripcion, DateOnly? manualVence, SeveridadPendiente manualSeveridad, CancellationToken ct)
    {
        try
        {
            var resultado = await Manuales.EditarAsync(await EmpresasPermitidasAsync(ct), pendienteId,
                new DatosManual(0, manualTitulo, manualDescripcion, manualVence, manualSeveridad), Usuario, ct);
            TempData["Aviso"] = resultado.Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        return RedirectToPage(RutaVolver());
    }

    /// <summary>
    /// Returns the _Horas partial, or 404 when the service returns null for this item and these
    /// companies.
    /// </summary>
    public async Task<IActionResult> OnGetHorasAsync(int pendienteId, CancellationToken ct)
    {
        var horas = await Horas.DePendienteAsync(await EmpresasPermitidasAsync(ct), pendienteId, UsuarioActual.Id(User), ct);
        return horas is not null ? Partial("_Horas", horas) : NotFound();
    }

    /// <summary>
    /// horaEditarId selects editing an existing entry; without it a new entry is captured on
    /// pendienteId.
    /// </summary>
    public async Task<IActionResult> OnPostCapturarHoraAsync(int pendienteId, int? horaEditarId, DateOnly? horaFecha,
        string? horaHoras, string? horaNota, CancellationToken ct)
    {
        try
        {
            var permitidas = await EmpresasPermitidasAsync(ct);
            // LeerHoras swaps comma for point and parses with the invariant culture, so "1,5" and
            // "1.5" both give 1.5, while "1,000.5" becomes "1.000.5", fails and is passed as null.
            var datos = new DatosHora(horaFecha, LeerHoras(horaHoras), horaNota);
            var resultado = horaEditarId is { } editarId
                ? await Horas.EditarAsync(permitidas, editarId, datos, Usuario, ct)
                : await Horas.CapturarAsync(permitidas, pendienteId, datos, Usuario, ct);
            TempData["Aviso"] = resultado.Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        return RedirectToPage(RutaVolver());
    }

    /// <summary>Horas capturadas con punto o coma decimal.</summary>
    private static decimal? LeerHoras(string? texto)
        => decimal.TryParse(texto?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var horas)
            ? horas
            : null;

    /// <summary>
    /// Deletion also passes the permitted companies, and failures end in the generic notice like
    /// the other actions.
    /// </summary>
    public async Task<IActionResult> OnPostBorrarHoraAsync(int horaBorrarId, CancellationToken ct)
    {
        try
        {
            var resultado = await Horas.BorrarAsync(await EmpresasPermitidasAsync(ct), horaBorrarId, Usuario, ct);
            TempData["Aviso"] = resultado.Mensaje;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistrarFalla(ex);
            TempData["Aviso"] = AvisoFalla;
        }
        return RedirectToPage(RutaVolver());
    }

    /// <summary>
    /// Returns the _Bitacora partial, or 404 when no log is found for this item within the
    /// permitted companies.
    /// </summary>
    public async Task<IActionResult> OnGetBitacoraAsync(int pendienteId, CancellationToken ct)
    {
        var bitacora = await Consulta.BitacoraAsync(await EmpresasPermitidasAsync(ct), pendienteId, ct);
        return bitacora is not null ? Partial("_Bitacora", bitacora) : NotFound();
    }

    public async Task<IActionResult> OnGetDocumentosAsync(int pendienteId, [FromServices] ServicioEfos efos,
        [FromServices] ReporteAnticipos anticipos, CancellationToken ct)
    {
        // Identity is looked up only within the permitted companies; null returns 404.
        var identidad = await Consulta.IdentidadAsync(await EmpresasPermitidasAsync(ct), pendienteId, ct);
        if (identidad is not { } datos) return NotFound();
        var (empresaId, tipo, clave) = datos;
        // Advance items need a key beginning with "Anticipo-"; without it an empty HTML response
        // is returned.
        if (tipo == TipoPendiente.AnticipoPorCompletar)
        {
            const string prefijo = "Anticipo-";
            if (!clave.StartsWith(prefijo, StringComparison.Ordinal)) return Content("", "text/html");
            // The text after the prefix is passed to the report, so "Anticipo-X" searches with
            // "X", over dates from DateTime.MinValue to today.
            var resultado = await anticipos.GenerarAsync(new ParametrosAnticipos(
                [empresaId], DateTime.MinValue, DateTime.Today, SeleccionLista.Todas, null,
                clave.Substring(prefijo.Length), false), ct);
            // The first match from issued advances, then received ones; with none, the response is
            // empty HTML.
            var anticipo = resultado.Emitidas.Anticipos.Concat(resultado.Recibidas.Anticipos).FirstOrDefault();
            return anticipo is not null
                ? Partial("/Pages/Reportes/_CadenaAnticipo.cshtml", new CadenaAnticipoVista(anticipo, true))
                : Content("", "text/html");
        }
        // For this type the key is passed to the EFOS service; a null result gives empty HTML
        // instead of the partial.
        if (tipo == TipoPendiente.ProveedorEfos)
        {
            var facturas = await efos.FacturasAsync(empresaId, clave, ct);
            return facturas is not null
                ? Partial("/Pages/Efos/_FacturasEfos.cshtml", facturas)
                : Content("", "text/html");
        }
        // Other types have no document view and get an empty HTML response.
        return Content("", "text/html");
    }

    /// <summary>Los valores de ruta que conservan el filtro al volver.</summary>
    protected Dictionary<string, object?> RutaFiltros() => new()
    {
        ["Desde"] = Desde,
        ["Hasta"] = Hasta,
        ["Tipos"] = Tipos,
        ["Severidad"] = Severidad,
        ["VerPospuestos"] = VerPospuestos,
        ["VerResueltos"] = VerResueltos,
        ["Vista"] = Vista,
        ["Mes"] = Mes,
        ["VenceEl"] = VenceEl?.ToString("yyyy-MM-dd"),
        ["Responsable"] = Responsable,
        ["Alcance"] = Alcance,
        ["Vencidos"] = Vencidos ? true : null,
        ["Orden"] = OrdenParametro,
        ["Dir"] = Descendente ? "desc" : null,
        ["Buscar"] = BusquedaPendientes.Normalizar(Buscar),
        ["Prioritarios"] = Prioritarios ? true : null,
        ["Vence"] = VenceExplicito is { } v ? TextoVence(v) : null,
        ["Estados"] = EstadosElegidos.Select(TextoEstado).ToList(),
    };
}
