/*
 * Serves a page for assigning a responsible person and support people to each empresa. The GET
 * handler checks the role, shows any message left in TempData, then loads rows, eligible people
 * and teams and builds the filter chips, summary cards and empty-state text. The two POST handlers
 * repeat the role check, hand the change to ServicioAsignacion, store the outcome in TempData and
 * redirect back with the current filters, so the GET rebuilds the whole view. Filter state travels
 * only through the query-string-bound properties.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Asignacion;

public class IndexModel(AppDbContext db, ServicioAsignacion servicio) : PageModel
{
    private readonly AppDbContext _db = db;
    private readonly ServicioAsignacion _servicio = servicio;

    public IReadOnlyList<FilaAsignacion> Filas { get; private set; } = [];

    /// <summary>Responsables y apoyos que se pueden escoger. Va completa, aun con el filtro
    /// aplicado, porque el menú «Persona» necesita todas las opciones.</summary>
    public IReadOnlyList<OpcionUsuario> Elegibles { get; private set; } = [];

    public IReadOnlyList<(int Id, string Nombre)> Equipos { get; private set; } = [];

    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];
    public FiltrosResumenModel FiltrosResumen { get; private set; } = new([], "dx-filtros", 0, false, "/Asignacion");

    [BindProperty]
    public List<int> ApoyosFila { get; set; } = [];

    [BindProperty]
    public List<int> Seleccion { get; set; } = [];

    public ListaVaciaModel? ListaVacia { get; private set; }

    public string? Aviso { get; private set; }
    public string? Error { get; private set; }

    [BindProperty(SupportsGet = true)]
    public bool SoloSinResponsable { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? FiltroUsuario { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? FiltroEquipo { get; set; }

    [BindProperty]
    public int? ResponsableFila { get; set; }

    [BindProperty]
    public int ResponsableMasivo { get; set; }

    /// <summary>
    /// A new AccesoEmpresas is built for the current user on each call, which lets the save handler
    /// ask about visibility again after the change.
    /// </summary>
    private AccesoEmpresas NuevoAcceso() => new(_db, UsuarioActual.Id(User));

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var acceso = NuevoAcceso();

        // A missing role or the plain Usuario role is refused. Each POST handler repeats this
        // check because a POST can be sent without loading the page first.
        if (await acceso.RolAsync(ct) is null or RolUsuario.Usuario)
        {
            return Forbid();
        }

        // The POST handlers set these values just before redirecting, so they appear once on the
        // page that follows.
        Aviso = TempData["Aviso"] as string;
        Error = TempData["Error"] as string;

        await CargarAsync(acceso, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostGuardarAsync(int empresaId, CancellationToken ct)
    {
        var acceso = NuevoAcceso();

        if (await acceso.RolAsync(ct) is null or RolUsuario.Usuario)
        {
            return Forbid();
        }

        // The RFC is read before saving so the warning below can still name the empresa after the
        // user loses access to it. If the id does not exist, rfc is null.
        var rfc = await _db.Empresas
            .AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Rfc)
            .FirstOrDefaultAsync(ct);

        // ResponsableFila may be null, and a rejected change comes back with its message in
        // resultado.Error.
        var resultado = await _servicio.GuardarAsync(
            acceso, empresaId, ResponsableFila, ApoyosFila, ct);

        if (!resultado.Exito)
        {
            TempData["Error"] = resultado.Error;
            return Volver();
        }

        TempData["Aviso"] = "Guardado.";

        // Si el cambio hizo que quien no es Administrador pierda de vista la empresa,
        // se le avisa: ya no la verá en esta lista.
        var despues = NuevoAcceso();

        // Administrators are skipped. For anyone else, the check runs on the access object built
        // after the save.
        if (await despues.RolAsync(ct) != RolUsuario.Administrador
            && !await despues.PuedeAsync(empresaId, ct))
        {
            TempData["Aviso"] = $"Guardado. Ya no ves «{rfc}» porque no quedó nadie de tu equipo asignado.";
        }

        return Volver();
    }

    public async Task<IActionResult> OnPostMasivoAsync(CancellationToken ct)
    {
        var acceso = NuevoAcceso();

        if (await acceso.RolAsync(ct) is null or RolUsuario.Usuario)
        {
            return Forbid();
        }

        var resultado = await _servicio.AsignarResponsableMasivoAsync(
            acceso, Seleccion, ResponsableMasivo, ct);

        if (resultado.Exito)
        {
            // Duplicate ids are counted once, so a selection of [4, 4, 7] reports 2 empresas.
            var n = Seleccion.Distinct().Count();

            TempData["Aviso"] = n == 1
                ? "Responsable asignado a 1 empresa."
                : $"Responsable asignado a {n} empresas.";
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        return Volver();
    }

    /// <summary>
    /// Redirects to this same page and carries the three filters, so the user lands on the view
    /// they were using.
    /// </summary>
    private IActionResult Volver() => RedirectToPage(new { SoloSinResponsable, FiltroUsuario, FiltroEquipo });

    private async Task CargarAsync(AccesoEmpresas acceso, CancellationToken ct)
    {
        Filas = await _servicio.ListarAsync(acceso, SoloSinResponsable, FiltroUsuario, FiltroEquipo, ct);

        Elegibles = await _servicio.ElegiblesAsync(acceso, ct);

        var equipos = _db.Equipos.AsNoTracking();

        // Users who are not administrators only get the teams they supervise in the team menu.
        if (!await acceso.EsAdministradorAsync(ct))
        {
            equipos = equipos.Where(q => q.SupervisorId == acceso.UsuarioId);
        }

        Equipos = (await equipos
            .OrderBy(q => q.Nombre)
            .Select(q => new { q.Id, q.Nombre })
            .ToListAsync(ct))
            .Select(q => (q.Id, q.Nombre))
            .ToList();

        ArmarResumen();
    }

    /// <summary>
    /// Builds the query in a fixed order: person, team, then the flag. For example, (true, 3, null)
    /// gives "/Asignacion?FiltroUsuario=3&amp;SoloSinResponsable=true", and no filters gives
    /// "/Asignacion". It never returns null.
    /// </summary>
    private static string? UrlFiltros(bool solo, int? usuario, int? equipo)
    {
        var q = new List<string>();
        if (usuario is { } u) q.Add($"FiltroUsuario={u}");
        if (equipo is { } e) q.Add($"FiltroEquipo={e}");
        if (solo) q.Add("SoloSinResponsable=true");
        return q.Count > 0 ? "/Asignacion?" + string.Join("&", q) : "/Asignacion";
    }

    /// <summary>
    /// Each chip links to the current URL minus its own filter, so clicking a chip removes just
    /// that filter. When an id is not among the loaded options, its name shows as "#id".
    /// </summary>
    private void ArmarResumen()
    {
        var chips = new List<ChipFiltro>();
        if (FiltroUsuario is int u)
        {
            var nombre = Elegibles.FirstOrDefault(o => o.Id == u)?.Nombre ?? $"#{u}";
            chips.Add(new ChipFiltro("Persona: " + nombre, UrlFiltros(SoloSinResponsable, null, FiltroEquipo)));
        }
        if (FiltroEquipo is int e)
        {
            var nombre = Equipos.Where(q => q.Id == e).Select(q => q.Nombre).FirstOrDefault() ?? $"#{e}";
            chips.Add(new ChipFiltro("Equipo: " + nombre, UrlFiltros(SoloSinResponsable, FiltroUsuario, null)));
        }
        if (SoloSinResponsable)
            chips.Add(new ChipFiltro("Solo sin responsable", UrlFiltros(false, FiltroUsuario, FiltroEquipo)));
        FiltrosResumen = new FiltrosResumenModel(chips, "dx-filtros", chips.Count, false, "/Asignacion");

        // The card link keeps the person and team filters and turns on SoloSinResponsable.
        Tarjetas = TarjetasAsignacion.Armar(Filas, UrlFiltros(true, FiltroUsuario, FiltroEquipo)!);

        // With no rows, active filters lead to a "remove filters" message. Without filters, the
        // page suggests going to Empresas instead.
        ListaVacia = Filas.Count > 0 ? null
            : chips.Count > 0
                ? new("Ninguna empresa coincide con estos filtros", "Prueba con otra persona o equipo, o quita los filtros.", "Quitar filtros", "/Asignacion")
                : new("Aún no hay empresas", "Cuando des de alta una empresa, aquí asignas a su responsable y sus apoyos.", "Ir a Empresas", "/Empresas");
    }
}

/// <summary>
/// Builds two summary cards from rows that are already filtered: the total count and the count with
/// a null ResponsableId. The "Ver →" link appears only when that second count is above zero. Counts
/// use the "N0" format of the current culture.
/// </summary>
public static class TarjetasAsignacion
{
    public static IReadOnlyList<TarjetaResumen> Armar(IReadOnlyList<FilaAsignacion> filas, string urlSinResponsable)
    {
        var sinResponsable = filas.Count(f => f.ResponsableId == null);

        return
        [
            new("Empresas",
                [new(filas.Count.ToString("N0"), null)],
                [], null),

            new("Sin responsable",
                [new(sinResponsable.ToString("N0"), null)],
                sinResponsable > 0 ? [new("Ver →", urlSinResponsable)] : [], null),
        ];
    }
}
