/*
 * Serves the accounting cross-check report page and its Excel download for one company and a month
 * range. Each GET first runs PrepararAsync, which normalizes the tab, resolves and authorizes the
 * company, validates the range and asks CruceContable for a ResultadoCruce. The page handler then
 * runs ArmarVistas, which filters that result with the include/exclude list selections bound from
 * the query string, pages the active tab, opens one account's movements and builds the summary
 * cards. The Excel handler passes the whole result to the generator, so list filters and paging
 * never reach it. Enlace rebuilds query strings from the bound properties so every link keeps the
 * current filters.
 */
using System.Globalization;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Excel;
using DescargaXML.Core.Reportes;
using DescargaXML.Web.Pages.Reportes.Tarjetas;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Cruce contable: pestañas sobre una misma pasada: Auxiliar contable (por cuenta),
/// CFDIs, Movimientos sin UUID y UUIDs desconocidos.
/// </summary>
public class CruceContableModel : PageModel
{
    /// <summary>Cuántas filas caben en una página.</summary>
    public const int TamanoPagina = 100;

    /// <summary>Cuántos movimientos se muestran por página dentro de una cuenta abierta.</summary>
    public const int TamanoPaginaMovimientos = 50;

    /// <summary>
    /// Tab identifiers as they travel in the Pestana query value; NormalizarPestana maps anything
    /// else to the auxiliary tab.
    /// </summary>
    public const string PestanaAuxiliar = "auxiliar";
    public const string PestanaCfdi = "cfdi";
    public const string PestanaSinUuid = "sinuuid";
    public const string PestanaUuid = "uuid";

    /// <summary>
    /// Both services come from dependency injection; _acceso is built lazily by the Acceso property
    /// on first use and reused for the rest of the request.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly CruceContable _cruce;
    private AccesoEmpresas? _acceso;

    /// <summary>UUID → id del CFDI guardado, para enlazar a /Cfdis/Xml.</summary>
    private Dictionary<string, int>? _cfdiIdPorUuid;

    /// <summary>
    /// Only stores the injected services; no query runs until a handler calls PrepararAsync.
    /// </summary>
    public CruceContableModel(AppDbContext db, CruceContable cruce)
    {
        _db = db;
        _cruce = cruce;
    }

    /// <summary>Acceso del usuario actual a las empresas.</summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    // ======================================================================
    // Vinculación y filtros
    // ======================================================================

    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    /// <summary>
    /// Months arrive as text in the form yyyy-MM; PrepararAsync rewrites both to the resolved
    /// range, so links built afterwards carry the months actually used even when the request left
    /// them empty.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? Desde { get; set; }
    [BindProperty(SupportsGet = true)] public string? Hasta { get; set; }
    [BindProperty(SupportsGet = true)] public string Pestana { get; set; } = PestanaAuxiliar;
    /// <summary>
    /// One-based page numbers; values out of range are clamped in ArmarVistas rather than rejected,
    /// and PaginaMovs only matters while Cuenta names an account that survives the filters.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int Pagina { get; set; } = 1;
    [BindProperty(SupportsGet = true)] public int PaginaMovs { get; set; } = 1;
    /// <summary>
    /// Account key in the form produced by ClaveCuenta, base and id joined by a colon.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? Cuenta { get; set; }

    /// <summary>Filtros de lista: valores incluidos y valores excluidos.</summary>
    [BindProperty(SupportsGet = true)] public List<string> Grupos { get; set; } = new();
    /// <summary>
    /// Each list filter comes as a pair of repeated query keys, included values and excluded
    /// values, handed together to SeleccionLista.De.
    /// </summary>
    [BindProperty(SupportsGet = true)] public List<string> GruposExcluidos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> Lados { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> LadosExcluidos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> Sentidos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> SentidosExcluidos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> Tipos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> TiposExcluidos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> EstadosCfdi { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> EstadosCfdiExcluidos { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> EstadosUuid { get; set; } = new();
    [BindProperty(SupportsGet = true)] public List<string> EstadosUuidExcluidos { get; set; } = new();

    /// <summary>
    /// Filled by PrepararAsync with the companies the user can see, ordered by Rfc, and used there
    /// to refuse companies outside that list to non-administrators.
    /// </summary>
    public IReadOnlyList<Empresa> Empresas { get; private set; } = Array.Empty<Empresa>();
    public IReadOnlyList<TarjetaCruce> Tarjetas { get; private set; } = Array.Empty<TarjetaCruce>();

    /// <summary>Totales por grupo del agrupador (pestaña auxiliar), con los filtros aplicados.</summary>
    public IReadOnlyList<TotalGrupoCruce> TotalesGrupos { get; private set; } = Array.Empty<TotalGrupoCruce>();

    public IReadOnlyList<CuentaAuxiliarCruce> CuentasPagina { get; private set; } = Array.Empty<CuentaAuxiliarCruce>();
    public IReadOnlyList<CfdiCruce> CfdisPagina { get; private set; } = Array.Empty<CfdiCruce>();

    /// <summary>Movimientos sin UUID, paginados.</summary>
    public IReadOnlyList<MovimientoCruce> SinUuidPagina { get; private set; } = Array.Empty<MovimientoCruce>();

    /// <summary>UUIDs desconocidos, paginados.</summary>
    public IReadOnlyList<UuidDesconocidoCruce> UuidsPagina { get; private set; } = Array.Empty<UuidDesconocidoCruce>();

    /// <summary>
    /// Página de movimientos de la cuenta abierta.
    /// </summary>
    public IReadOnlyList<MovimientoCruce> MovimientosCuentaPagina { get; private set; } =
        Array.Empty<MovimientoCruce>();

    /// <summary>Página actual de movimientos, ya acotada.</summary>
    public int PaginaMovimientos { get; private set; } = 1;

    /// <summary>Total de páginas de movimientos de la cuenta abierta.</summary>
    public int TotalPaginasMovimientos { get; private set; } = 1;

    /// <summary>
    /// Page count of the active tab only; the other tabs' lists are cut at the same offset but do
    /// not change this value.
    /// </summary>
    public int TotalPaginas { get; private set; } = 1;

    // ======================================================================
    // Opciones de las listas
    // ======================================================================

    /// <summary>Los grupos del catálogo: 105/206 clientes, 201/202/205 proveedores.</summary>
    private static readonly (string Valor, string Etiqueta)[] OpcionesGrupos =
    [
        ("105", "105 · clientes"),
        ("206", "206 · clientes"),
        ("201", "201 · proveedores"),
        ("202", "202 · proveedores"),
        ("205", "205 · proveedores"),
    ];

    /// <summary>
    /// Each Valor must be the exact text the filters compare against the data, because Seleccion
    /// drops any requested value not listed here.
    /// </summary>
    private static readonly (string Valor, string Etiqueta)[] OpcionesLados =
    [
        ("CLIENTES", "Clientes"),
        ("PROVEEDORES", "Proveedores"),
    ];

    private static readonly (string Valor, string Etiqueta)[] OpcionesSentidos =
    [
        ("EMITIDA", "Emitidas"),
        ("RECIBIDA", "Recibidas"),
    ];

    private static readonly (string Valor, string Etiqueta)[] OpcionesTipos =
    [
        ("I", "I · ingreso"),
        ("E", "E · egreso"),
        ("P", "P · pago"),
    ];

    /// <summary>
    /// These values are not used to clean the selection; SelEstadosCfdi checks requested values
    /// against the enum names instead, ignoring case.
    /// </summary>
    private static readonly (string Valor, string Etiqueta)[] OpcionesEstadosCfdi =
    [
        ("LIQUIDADO", "Liquidado"),
        ("LIQUIDADOPARCIAL", "Liquidado parcial"),
        ("SOLOPROVISIONADO", "Solo provisionado"),
        ("SINPOLIZA", "Sin póliza"),
    ];

    private static readonly (string Valor, string Etiqueta)[] OpcionesEstadosUuid =
    [
        ("CANCELADO", "Cancelado"),
        ("SINXML", "Sin XML"),
        ("SOLOENADD", "Solo en el ADD"),
    ];

    /// <summary>
    /// Builds the view model for one filter list: the two names are the query keys for included and
    /// excluded values, each option uses its label both as text and as title, and the last three
    /// strings are the all, none and selected captions.
    /// </summary>
    private static ListaFiltroModel Lista(
        string id, string etiqueta, string incluidas, string excluidas,
        (string Valor, string Etiqueta)[] opciones, SeleccionLista seleccion) =>
        new(id, etiqueta, incluidas, excluidas,
            opciones.Select(o => new OpcionLista(o.Valor, o.Etiqueta, o.Etiqueta)).ToList(),
            seleccion, "Todos", "Ninguno", "seleccionados");

    /// <summary>La selección pedida, sin valores fuera de las opciones.</summary>
    private static SeleccionLista Seleccion(
        IEnumerable<string> incluidas, IEnumerable<string> excluidas,
        (string Valor, string Etiqueta)[] opciones) =>
        SeleccionLista.De(incluidas, excluidas)
            .Filtrar(v => opciones.Any(o => o.Valor == v));

    /// <summary>¿Es el nombre de un miembro del enum, sin distinguir mayúsculas?</summary>
    private static bool EsValorDe<TEnum>(string valor) where TEnum : struct, Enum =>
        Enum.GetNames<TEnum>().Any(n => string.Equals(n, valor, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Computed anew on every read from the bound lists; ArmarVistas calls these inside per-row
    /// predicates, so the selection is rebuilt for each row checked.
    /// </summary>
    public SeleccionLista SelGrupos => Seleccion(Grupos, GruposExcluidos, OpcionesGrupos);
    public SeleccionLista SelLados => Seleccion(Lados, LadosExcluidos, OpcionesLados);
    public SeleccionLista SelSentidos => Seleccion(Sentidos, SentidosExcluidos, OpcionesSentidos);
    public SeleccionLista SelTipos => Seleccion(Tipos, TiposExcluidos, OpcionesTipos);

    /// <summary>
    /// Accepts a value when it spells an EstadoCruceCfdi member in any case, so "liquidado" and
    /// "LIQUIDADO" both pass and anything else is dropped.
    /// </summary>
    public SeleccionLista SelEstadosCfdi =>
        SeleccionLista.De(EstadosCfdi, EstadosCfdiExcluidos)
            .Filtrar(v => EsValorDe<EstadoCruceCfdi>(v));

    /// <summary>
    /// Same rule as SelEstadosCfdi but against the EstadoUuidDesconocido member names.
    /// </summary>
    public SeleccionLista SelEstadosUuid =>
        SeleccionLista.De(EstadosUuid, EstadosUuidExcluidos)
            .Filtrar(v => EsValorDe<EstadoUuidDesconocido>(v));

    /// <summary>
    /// The ids and query keys passed here must match the bound property names above, or the form
    /// would post into keys nothing binds.
    /// </summary>
    public ListaFiltroModel ListaGrupos => Lista("f-grupo", "Grupo del agrupador",
        "Grupos", "GruposExcluidos", OpcionesGrupos, SelGrupos);

    public ListaFiltroModel ListaLados => Lista("f-lado", "Lado",
        "Lados", "LadosExcluidos", OpcionesLados, SelLados);

    public ListaFiltroModel ListaSentidos => Lista("f-sentido", "Sentido",
        "Sentidos", "SentidosExcluidos", OpcionesSentidos, SelSentidos);

    public ListaFiltroModel ListaTipos => Lista("f-tipo", "Tipo",
        "Tipos", "TiposExcluidos", OpcionesTipos, SelTipos);

    public ListaFiltroModel ListaEstadosCfdi => Lista("f-estado", "Estado",
        "EstadosCfdi", "EstadosCfdiExcluidos", OpcionesEstadosCfdi, SelEstadosCfdi);

    public ListaFiltroModel ListaEstadosUuid => Lista("f-estado-uuid", "Estado",
        "EstadosUuid", "EstadosUuidExcluidos", OpcionesEstadosUuid, SelEstadosUuid);

    /// <summary>
    /// These stay null when PrepararAsync stops early; MensajeFiltros then explains why no result
    /// was produced.
    /// </summary>
    public Empresa? Empresa { get; private set; }
    public RangoCruce? Rango { get; private set; }
    public string? MensajeFiltros { get; private set; }
    public ResultadoCruce? Resultado { get; private set; }

    /// <summary>Cuenta abierta en la pestaña auxiliar (la que pidió “ver movimientos”).</summary>
    public CuentaAuxiliarCruce? CuentaAbierta { get; private set; }

    /// <summary>Conteos filtrados por pestaña (para sus títulos).</summary>
    public int ConteoAuxiliar { get; private set; }
    /// <summary>
    /// Set only by ArmarVistas, so they stay at zero when the result has no figures.
    /// </summary>
    public int ConteoCfdi { get; private set; }
    public int ConteoSinUuid { get; private set; }
    public int ConteoUuid { get; private set; }

    /// <summary>Se leyó más de una base.</summary>
    public bool MultiBase => Resultado?.BasesLeidas.Count > 1;

    /// <summary>
    /// False both when no result exists and when the result reports no figures.
    /// </summary>
    public bool TieneCifras => Resultado?.TieneCifras ?? false;

    /// <summary>El periodo consultado, aaaa-mm a aaaa-mm.</summary>
    public string Periodo => Rango is { } r
        ? $"{r.AnioDesde:D4}-{r.MesDesde:D2} a {r.AnioHasta:D4}-{r.MesHasta:D2}"
        : "";

    /// <summary>
    /// A null from PrepararAsync means render the page, possibly with only MensajeFiltros; a
    /// non-null result such as NotFound is returned as is.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var fallo = await PrepararAsync(ct);
        if (fallo != null) return fallo;

        // Without figures the view lists stay empty and only the message and filters are shown.
        if (TieneCifras) ArmarVistas();
        return Page();
    }

    /// <summary>El cruce en Excel; 400 sin empresa, rango o cifras.</summary>
    public async Task<IActionResult> OnGetExcelAsync(CancellationToken ct)
    {
        // PrepararAsync returns null for missing company or bad range too, so the checks below
        // turn those cases into 400 responses.
        var fallo = await PrepararAsync(ct);
        if (fallo != null) return fallo;

        if (Empresa is null || Rango is null || Resultado is null)
            return BadRequest(MensajeFiltros ?? "Elige una empresa.");
        if (!Resultado.TieneCifras)
            return BadRequest(Resultado.Mensaje ?? "No hay cifras que exportar.");

        // The title reuses Periodo, which is non-empty here because Rango was checked just above.
        var titulo = "Empresa " + Empresa.Rfc + " · periodo " + Periodo;
        var bytes = GeneradorExcelCruceContable.Generar(Resultado, titulo);
        var rango = Rango.Value;
        // Months and years are zero-padded, so a range from month 3 to month 11 yields names like
        // cruce-contable-YYYY03-YYYY11.xlsx.
        var nombre = $"cruce-contable-{rango.AnioDesde:D4}{rango.MesDesde:D2}-"
                   + $"{rango.AnioHasta:D4}{rango.MesHasta:D2}.xlsx";
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", nombre);
    }

    /// <summary>
    /// Los filtros mínimos de cualquier descarga: empresa visible (o a la que se
    /// tiene ver-todas) y un rango válido. Deja el Resultado generado.
    /// </summary>
    private async Task<IActionResult?> PrepararAsync(CancellationToken ct)
    {
        // Normalized first so that any early return still leaves a known tab for the view and for
        // Enlace.
        Pestana = NormalizarPestana(Pestana);

        // Visible companies are loaded before resolving the id, since the access check below needs
        // this list and the view needs it for the selector.
        var visibles = await Acceso.EmpresasVisiblesAsync(ct, true);
        Empresas = visibles.OrderBy(e => e.Rfc).ToList();

        var empresaId = await ResolverEmpresaIdAsync(ct);
        if (empresaId is null)
        {
            // Returning null instead of an error lets the page render the selector with this
            // prompt, which happens for administrators without an EmpresaId.
            MensajeFiltros = "Elige una empresa para ver su cruce contable.";
            return null;
        }

        // Administrators skip the visibility check and may open any existing company; others get
        // 404 for ids outside their visible list.
        if (!await Acceso.EsAdministradorAsync(ct) && !Empresas.Any(e => e.Id == empresaId.Value))
            return NotFound();

        Empresa = await _db.Empresas.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == empresaId.Value, ct);
        if (Empresa is null) return NotFound();
        // Rewritten from the loaded row so links use the resolved company even when it was chosen
        // by default.
        EmpresaId = Empresa.Id;

        if (!ValidarRango(out var rango, out var error))
        {
            MensajeFiltros = error;
            return null;
        }
        Rango = rango;
        Desde = $"{rango.AnioDesde:D4}-{rango.MesDesde:D2}";
        Hasta = $"{rango.AnioHasta:D4}-{rango.MesHasta:D2}";

        // A missing user id is passed as zero.
        var usuarioId = UsuarioActual.Id(User) ?? 0;
        Resultado = await _cruce.GenerarAsync(Empresa, usuarioId, rango, ct);
        return null;
    }

    /// <summary>
    /// An explicit positive EmpresaId wins; administrators must then choose, and other users fall
    /// back to their lowest permitted id, or null when they have none.
    /// </summary>
    private async Task<int?> ResolverEmpresaIdAsync(CancellationToken ct)
    {
        if (EmpresaId is > 0) return EmpresaId;
        if (await Acceso.EsAdministradorAsync(ct)) return null;

        var ids = await Acceso.PermitidasAsync(ct);
        return ids.Count == 0 ? null : ids.Min();
    }

    /// <summary>El rango es de 1 a 12 meses completos.</summary>
    private bool ValidarRango(out RangoCruce rango, out string? error)
    {
        // The default start is the first day of the previous month, so empty Desde and Hasta give
        // a one-month range over last month.
        var sugerido = DateTime.Today.AddMonths(-1);
        var minimo = new DateTime(sugerido.Year, sugerido.Month, 1);
        rango = default;
        error = null;

        var inicio = minimo;
        if (!string.IsNullOrWhiteSpace(Desde) && !DateTime.TryParseExact(Desde, "yyyy-MM",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out inicio))
        {
            error = "El mes inicial no es válido; usa el formato aaaa-mm.";
            return false;
        }

        // An empty Hasta reuses the start month, giving a single-month range.
        var fin = inicio;
        if (!string.IsNullOrWhiteSpace(Hasta) && !DateTime.TryParseExact(Hasta, "yyyy-MM",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fin))
        {
            error = "El mes final no es válido; usa el formato aaaa-mm.";
            return false;
        }

        if (inicio > fin)
        {
            error = "El mes inicial no puede ser posterior al final.";
            return false;
        }

        // Only years and months are kept; the length limit itself is enforced by
        // RangoCruce.EsValido.
        rango = new RangoCruce(inicio.Year, inicio.Month, fin.Year, fin.Month);
        if (!rango.EsValido)
        {
            error = "El rango es de 1 a 12 meses completos.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any unknown or null value, including wrong case, falls back to the auxiliary tab.
    /// </summary>
    private static string NormalizarPestana(string? pestana) => pestana switch
    {
        PestanaCfdi => PestanaCfdi,
        PestanaSinUuid => PestanaSinUuid,
        PestanaUuid => PestanaUuid,
        _ => PestanaAuxiliar,
    };

    /// <summary>
    /// Filtra cada pestaña y toma la página pedida: cada una lista hasta 100 filas.
    /// </summary>
    private void ArmarVistas()
    {
        // Callers run this only when TieneCifras is true, which requires a non-null Resultado.
        var r = Resultado!;

        // Account rows and the group totals below use the same group and side filters, so the
        // totals match the filtered accounts.
        var cuentas = r.Cuentas.Where(c =>
            SelGrupos.Coincide(c.Grupo) && SelLados.Coincide(c.Lado.ToString())).ToList();
        var cfdis = r.Cfdis.Where(c =>
            SelSentidos.Coincide(c.Sentido) && SelTipos.Coincide(c.Tipo)
            && SelEstadosCfdi.Coincide(c.Estado.ToString())).ToList();
        var uuids = r.UuidsDesconocidos.Where(u =>
            SelEstadosUuid.Coincide(u.Estado.ToString())).ToList();

        TotalesGrupos = r.Resumen.Grupos.Where(g =>
            SelGrupos.Coincide(g.Grupo) && SelLados.Coincide(g.Lado.ToString())).ToList();

        ConteoAuxiliar = cuentas.Count;
        ConteoCfdi = cfdis.Count;
        // Movements without UUID have no filters, so their count is the full list.
        ConteoSinUuid = r.MovimientosSinUuid.Count;
        ConteoUuid = uuids.Count;

        var conteo = Pestana switch
        {
            PestanaCfdi => ConteoCfdi,
            PestanaSinUuid => ConteoSinUuid,
            PestanaUuid => ConteoUuid,
            _ => ConteoAuxiliar,
        };

        // Ceiling division: 250 rows give (250 + 99) / 100 = 3 pages; zero rows still give one
        // page so the clamp below has a valid upper bound.
        TotalPaginas = Math.Max(1, (conteo + TamanoPagina - 1) / TamanoPagina);
        // A request for page 5 of 3 is clamped to 3, giving an offset of 200 and the last 50 rows.
        Pagina = Math.Clamp(Pagina, 1, TotalPaginas);
        var desde = (Pagina - 1) * TamanoPagina;
        CuentasPagina = cuentas.Skip(desde).Take(TamanoPagina).ToList();
        CfdisPagina = cfdis.Skip(desde).Take(TamanoPagina).ToList();
        SinUuidPagina = r.MovimientosSinUuid.Skip(desde).Take(TamanoPagina).ToList();
        UuidsPagina = uuids.Skip(desde).Take(TamanoPagina).ToList();

        // The open account is looked up among all filtered accounts, not just this page, so it
        // stays open while paging; a key filtered out or unknown leaves it closed.
        CuentaAbierta = string.IsNullOrEmpty(Cuenta)
            ? null
            : cuentas.FirstOrDefault(c => ClaveCuenta(c) == Cuenta);

        if (CuentaAbierta is { } abierta)
        {
            // Same ceiling rule with 50 per page: 120 movements give (120 + 49) / 50 = 3 pages,
            // and PaginaMovs is clamped into that range.
            TotalPaginasMovimientos = Math.Max(1,
                (abierta.Movimientos.Count + TamanoPaginaMovimientos - 1) / TamanoPaginaMovimientos);
            PaginaMovimientos = Math.Clamp(PaginaMovs, 1, TotalPaginasMovimientos);
            MovimientosCuentaPagina = abierta.Movimientos
                .Skip((PaginaMovimientos - 1) * TamanoPaginaMovimientos)
                .Take(TamanoPaginaMovimientos).ToList();
        }

        // Cards read the result's summary, so they ignore the list filters.
        Tarjetas = ArmarTarjetas(r.Resumen);
    }

    /// <summary>
    /// La clave que viaja en la URL: base e id de la cuenta.
    /// </summary>
    public static string ClaveCuenta(CuentaAuxiliarCruce c) => $"{c.Base}:{c.IdCuenta}";

    /// <summary>Identificador HTML de la fila de una cuenta.</summary>
    public static string IdCuentaHtml(CuentaAuxiliarCruce c) => $"cuenta-{c.Base}-{c.IdCuenta}";

    /// <summary>¿Es la cuenta de la paginación de movimientos abierta?</summary>
    public bool EsCuentaAbierta(CuentaAuxiliarCruce c) =>
        CuentaAbierta is { } abierta && abierta.Base == c.Base && abierta.IdCuenta == c.IdCuenta;

    /// <summary>Enlace para abrir los movimientos de una cuenta en una página dada.</summary>
    public string UrlMovimientos(CuentaAuxiliarCruce c, int pagina) =>
        Enlace(Pestana, cuenta: ClaveCuenta(c), paginaMovs: pagina) + "#" + IdCuentaHtml(c);

    /// <summary>
    /// Four cards total the summary rows by CFDI state and link to the CFDI tab showing only that
    /// state; the last two show the no-UUID and unknown-UUID totals and link to their tabs.
    /// </summary>
    private IReadOnlyList<TarjetaCruce> ArmarTarjetas(ResumenCruce r)
    {
        TarjetaCruce Estado(EstadoCruceCfdi estado, string titulo)
        {
            // Summary rows may contain several entries per state, so counts and peso amounts are
            // summed across them.
            var filas = r.Cfdis.Where(t => t.Estado == estado).ToList();
            var conteo = filas.Sum(t => t.Conteo);
            var total = filas.Sum(t => t.TotalMxn);

            return new TarjetaCruce(titulo,
                FormatoTarjeta.N(conteo),
                FormatoTarjeta.Pesos(total) + " MXN",
                Enlace(PestanaCfdi, estadosCfdi: [estado.ToString()]));
        }

        // Card order here is the order the view receives.
        return
        [
            Estado(EstadoCruceCfdi.Liquidado, "Liquidados"),
            Estado(EstadoCruceCfdi.LiquidadoParcial, "Liquidados parciales"),
            Estado(EstadoCruceCfdi.SoloProvisionado, "Solo provisionados"),
            Estado(EstadoCruceCfdi.SinPoliza, "Sin póliza"),
            new TarjetaCruce("Movimientos sin UUID",
                FormatoTarjeta.N(r.MovimientosSinUuid),
                $"Cargos {FormatoTarjeta.Pesos(r.CargosSinUuid)} · abonos {FormatoTarjeta.Pesos(r.AbonosSinUuid)}",
                Enlace(PestanaSinUuid)),
            new TarjetaCruce("UUID desconocidos",
                FormatoTarjeta.N(r.UuidDesconocidos),
                $"Cancelados {FormatoTarjeta.N(r.Cancelados)} · sin XML {FormatoTarjeta.N(r.SinXml)} · "
                + $"solo en el ADD {FormatoTarjeta.N(r.SoloEnAdd)}",
                Enlace(PestanaUuid)),
        ];
    }

    /// <summary>
    /// Un enlace que conserva todos los filtros y abre `pestana`. Los estados
    /// dados reemplazan a los de la consulta.
    /// </summary>
    public string Enlace(
        string pestana,
        IReadOnlyList<string>? estadosCfdi = null,
        IReadOnlyList<string>? estadosUuid = null,
        int? pagina = null,
        string? cuenta = null,
        int? paginaMovs = null)
    {
        // Parameters are added in a fixed order; a null pagina is omitted, so links that do not
        // pass it let binding fall back to page one.
        var p = new List<string>();
        if (EmpresaId is { } e) p.Add($"EmpresaId={e}");
        if (Desde is not null) p.Add("Desde=" + Desde);
        if (Hasta is not null) p.Add("Hasta=" + Hasta);
        p.Add("Pestana=" + pestana);
        if (pagina is { } pg) p.Add($"Pagina={pg}");
        // The account key is escaped because it contains a colon; an omitted cuenta closes any
        // open account on the linked page.
        if (cuenta is not null) p.Add("Cuenta=" + Uri.EscapeDataString(cuenta));
        if (paginaMovs is { } pm) p.Add($"PaginaMovs={pm}");

        p.AddRange(Parametros("Grupos", Grupos, "GruposExcluidos", GruposExcluidos));
        p.AddRange(Parametros("Lados", Lados, "LadosExcluidos", LadosExcluidos));
        p.AddRange(Parametros("Sentidos", Sentidos, "SentidosExcluidos", SentidosExcluidos));
        p.AddRange(Parametros("Tipos", Tipos, "TiposExcluidos", TiposExcluidos));
        // Passing estadosCfdi replaces both included and excluded CFDI states, since a null
        // exclusion key makes Parametros emit only the inclusions.
        p.AddRange(estadosCfdi is null
            ? Parametros("EstadosCfdi", EstadosCfdi, "EstadosCfdiExcluidos", EstadosCfdiExcluidos)
            : Parametros("EstadosCfdi", estadosCfdi, null, Array.Empty<string>()));
        p.AddRange(estadosUuid is null
            ? Parametros("EstadosUuid", EstadosUuid, "EstadosUuidExcluidos", EstadosUuidExcluidos)
            : Parametros("EstadosUuid", estadosUuid, null, Array.Empty<string>()));

        // Repeated keys for lists rely on model binding collecting them into the List properties.
        return "?" + string.Join("&", p);
    }

    /// <summary>
    /// Lazy iterator yielding one key=value pair per value, escaped; excluded values are skipped
    /// entirely when their key is null.
    /// </summary>
    private static IEnumerable<string> Parametros(
        string incluidas, IEnumerable<string> valoresIncluidos,
        string? excluidas, IEnumerable<string> valoresExcluidos)
    {
        foreach (var v in valoresIncluidos)
            yield return incluidas + "=" + Uri.EscapeDataString(v);
        if (excluidas is null) yield break;
        foreach (var v in valoresExcluidos)
            yield return excluidas + "=" + Uri.EscapeDataString(v);
    }

    /// <summary>
    /// Keeps tab and filters but passes no account, so moving through the main list closes the open
    /// account.
    /// </summary>
    public string UrlPagina(int pagina) => Enlace(Pestana, pagina: pagina);

    /// <summary>Id del CFDI guardado para un UUID, o null si la empresa no lo tiene.</summary>
    public int? CfdiIdDeUuid(string? uuid)
    {
        if (Resultado is null || string.IsNullOrEmpty(uuid)) return null;

        // Built once per request on first call and cached; when several CFDIs share a UUID, the
        // first one's id is kept.
        _cfdiIdPorUuid ??= Resultado.Cfdis
            .GroupBy(c => c.Uuid)
            .ToDictionary(g => g.Key, g => g.First().CfdiId);
        return _cfdiIdPorUuid.TryGetValue(uuid, out var id) ? id : null;
    }
}
