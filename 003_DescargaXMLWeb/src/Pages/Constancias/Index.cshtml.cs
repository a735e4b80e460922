using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.DocumentosPortal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using static DescargaXML.Web.Pages.Shared.RespuestaPdf;

namespace DescargaXML.Web.Pages.Constancias;

/// <summary>
/// Estado de descarga de la Constancia de situación fiscal por empresa.
/// Página de estado + solicitud manual.
/// </summary>
public class IndexModel(
    ServicioConstancias servicio,
    ServicioIntentosPortalSat intentos,
    AppDbContext db) : PageModel
{
    // Ruta base de esta página: los enlaces de los filtros (chips, tarjetas)
    // vuelven a ella.
    private const string Ruta = "/Constancias";

    [BindProperty(SupportsGet = true)] public List<int> EmpresaIds { get; set; } = [];
    public IReadOnlyList<Empresa> ListaEmpresas { get; private set; } = [];

    public IReadOnlyList<EstadoConstanciaEmpresa> Empresas { get; private set; } = [];
    /// <summary>
    /// Tarjetas-resumen. Cada una lleva su propio enlace de filtro.
    /// </summary>
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];
    /// <summary>Chips de filtro activo y el enlace de cada tarjeta.</summary>
    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new([], "dx-filtros", 0, false, Ruta);
    private AccesoEmpresas? _acceso;
    /// <summary>
    /// Built on first use, so the user id is read only by the handler that needs it, and once per
    /// request.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(db, UsuarioActual.Id(User));

    /// <summary>
    /// El filtro de empresas se aplicó explícitamente (vacío = todas).
    /// </summary>
    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }

    /// <summary>
    /// Año del filtro; fuera de rango se usa el año en curso.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int Anio { get; set; }

    /// <summary>
    /// Clave de la tarjeta cuyos elementos se listan, si hay una filtrada.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? SoloCon { get; set; }

    /// <summary>Con qué mensaje se vacía la grilla, si el filtro la dejó sin coincidencias.</summary>
    public ListaVaciaModel? ListaVacia { get; private set; }
    public string? Aviso { get; private set; }

    public DateOnly HoyMexico { get; private set; }
    public bool HayEnCurso { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Aviso = TempData["Aviso"] as string;
        HoyMexico = DateOnly.FromDateTime(HoraMexico.DesdeUtc(intentos.Ahora));
        // Anio is 0 when the query omits it, so this also sets the default year, taken from the
        // Mexico date rather than the server's.
        if (Anio is < 2000 or > 2100)
            Anio = HoyMexico.Year;
        // Solo se acepta una tarjeta que exista.
        if (SoloCon != null && !TarjetasConstancias.Claves.ContainsKey(SoloCon))
            SoloCon = null;
        // The resolved list replaces the bound one, so the links, chips and redirects below all
        // use it.
        EmpresaIds = await new ServicioEmpresaPredeterminada(db)
            .ResolverAsync(UsuarioActual.Id(User), EmpresaIds, Filtrado, ct);
        // An empty list becomes null, which asks for every company rather than none.
        var soloEmpresas = EmpresaIds.Count == 0 ? null : (IReadOnlyCollection<int>)EmpresaIds;
        ListaEmpresas = (await Acceso.EmpresasVisiblesAsync(ct)).OrderBy(e => e.Rfc).ToList();
        var todas = await servicio.EstadosAsync(soloEmpresas, ct);
        // Los enlaces de cada tarjeta vuelven a la ruta de esta página.
        var filtros = new FiltrosDocumentos(Ruta, Anio, EmpresaIds, SoloCon, []);
        // Cards are built from the list before the card filter, so their counts stay the same
        // whichever card is selected.
        Tarjetas = TarjetasConstancias.Armar(todas, filtros.UrlSoloCon);
        Empresas = SoloCon is null
            ? todas
            : todas.Where(e => TarjetasConstancias.Coincide(e, SoloCon)).ToList();
        // Computed on the filtered grid, so it only reflects the companies shown.
        HayEnCurso = Empresas.Any(x => x.Estado is EstadoMes.EnCola or EstadoMes.EnProceso);
        FiltrosResumen = filtros.Resumen(
            ListaEmpresas,
            [new ChipFiltro($"Año: {Anio}", null)],
            SoloCon is null ? null : TarjetasConstancias.Claves[SoloCon],
            Filtrado);
        // Only a card filter gets the no-match message; a grid emptied by the company filter alone
        // gets none.
        ListaVacia = SoloCon is not null && Empresas.Count == 0
            ? filtros.SinCoincidencias(TarjetasConstancias.TextoVacio(SoloCon)) : null;
    }

    public async Task<IActionResult> OnPostBajarAsync(int empresaId, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        var r = await intentos.SolicitarAsync(
            empresaId, TipoDocumentoPortalSat.Constancia,
            ct);
        TempData["Aviso"] = r.Mensaje;
        // Posting the current filters back returns the user to the same view after the request.
        return RedirectToPage(new { filtrado = true, anio = Anio, soloCon = SoloCon, empresaIds = EmpresaIds });
    }

    public async Task<IActionResult> OnPostBajarTodasAsync(CancellationToken ct)
    {
        var visibles = await Acceso.SoloEmpresasAsync(ct);
        // Only an empty list stops here; a null list is passed on unchanged.
        if (visibles is { Count: 0 })
        {
            TempData["Aviso"] = "No tienes empresas asignadas.";
            return RedirectToPage();
        }
        // Una sola solicitud por todas las empresas visibles.
        var r = await intentos.SolicitarTodasAsync(
            TipoDocumentoPortalSat.Constancia, ct, soloEmpresaIds: visibles);
        TempData["Aviso"] = r.Mensaje;
        return RedirectToPage();
    }

    /// <summary>
    /// Devuelve el PDF de la constancia de una fila. El id de la fila es
    /// estable; el usuario no manda rutas de archivos.
    /// </summary>
    public async Task<IActionResult> OnGetPdfAsync(int id, CancellationToken ct)
    {
        // Access is checked against the company that owns the stored row, and an unknown id gets
        // 404 before any check.
        var empresaId = await servicio.EmpresaIdDeAsync(id, ct);
        if (empresaId is not int empresa) return NotFound();
        await Acceso.ExigirAsync(empresa, ct);
        return Para(this, await servicio.ObtenerPdfAsync(id, ct));
    }
}
