/*
 * Shows, for one company the user may see, its suppliers found on the SAT Efos list, with summary
 * cards, filter chips and an empty-list notice; it also serves a supplier's invoices as a partial,
 * an Excel download, and a request to refresh the list. OnGetAsync loads the latest update records
 * and the visible companies, then resolves one company and only then fills the supplier data.
 * Consulta rebuilds query strings from the bound filters so every link keeps the current state.
 * OnPostActualizarAsync limits refresh requests to one per window, queues a Hangfire job and
 * leaves a notice in TempData that OnGetAsync shows after the redirect.
 */
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Efos;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Pages.DocumentosPortal;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Efos;

public class IndexModel(
    AppDbContext db, ServicioEfos servicio, IBackgroundJobClient jobs, TimeProvider reloj)
    : PageModel
{
    private readonly AppDbContext _db = db;
    private readonly ServicioEfos _servicio = servicio;
    private readonly IBackgroundJobClient _jobs = jobs;
    private readonly TimeProvider _reloj = reloj;
    /// <summary>
    /// Filled lazily through Acceso, so one instance serves the whole request.
    /// </summary>
    private AccesoEmpresas? _acceso;
    private const string Ruta = "/Efos";

    /// <summary>Cada cuánto se puede pedir la lista al SAT.</summary>
    public const int MinutosEntreActualizaciones = 30;

    public IReadOnlyList<Empresa> Empresas { get; private set; } = [];
    public IReadOnlyList<ProveedorEfosVista> Proveedores { get; private set; } = [];
    public IReadOnlyList<TarjetaResumen> Tarjetas { get; private set; } = [];
    public FiltrosResumenModel FiltrosResumen { get; private set; } =
        new([], "dx-filtros", 0,
            false, Ruta);

    /// <summary>
    /// Bound to the current user's id and built on first use.
    /// </summary>
    private AccesoEmpresas Acceso => _acceso ??= new AccesoEmpresas(_db, UsuarioActual.Id(User));

    /// <summary>
    /// When true the user chose the filters, so ResolverEmpresaAsync does not fall back to the
    /// default company.
    /// </summary>
    [BindProperty(SupportsGet = true)] public bool Filtrado { get; set; }
    [BindProperty(SupportsGet = true)] public int? EmpresaId { get; set; }
    [BindProperty(SupportsGet = true)] public string? Rfc { get; set; }
    [BindProperty(SupportsGet = true)] public bool IncluirHistorico { get; set; }
    [BindProperty(SupportsGet = true)] public SituacionEfos? Situacion { get; set; }

    public Empresa? Empresa { get; private set; }

    /// <summary>
    /// Fecha "al" de la lista que se está viendo: la de la última actualización que SÍ terminó. Es
    /// la que importa para juzgar la frescura, no la del último intento, que puede haber fallado.
    /// </summary>
    public ActualizacionEfos? UltimaExitosa { get; private set; }

    /// <summary>La actualización más reciente, sea cual sea su resultado.</summary>
    public ActualizacionEfos? Ultima { get; private set; }

    public FacturasEfos? Desplegado { get; private set; }

    /// <summary>Aviso que deja la última petición de actualización (pedida, repetida o todavía corriendo).</summary>
    public string? Aviso { get; private set; }
    public ListaVaciaModel? ListaVacia { get; private set; }

    public bool HayProveedores { get; private set; }
    /// <summary>
    /// Uses the injected clock, so the date can be fixed in tests.
    /// </summary>
    private DateOnly HoyMexico => DateOnly.FromDateTime(HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime));

    /// <summary>
    /// Días desde la última actualización exitosa. Sin ninguna, no se puede decir nada todavía: el
    /// SAT publica la lista diario y un sistema recién instalado aún no ha traído la primera.
    /// </summary>
    public int? DiasSinActualizar =>
        UltimaExitosa?.InformacionAl is { } al ? HoyMexico.DayNumber - al.DayNumber : null;

    /// <summary>
    /// Pasaron más de 60 días sin que se actualice la lista.
    /// </summary>
    public bool ListaVieja => DiasSinActualizar is > 60;

    /// <summary>
    /// Order of resolution: an explicit EmpresaId is checked with ExigirAsync and used; otherwise
    /// Filtrado gives null; otherwise the first non-zero default id is taken. Example: defaults [0,
    /// 7] give 7, and [0] or [] give null.
    /// </summary>
    private async Task<int?> ResolverEmpresaAsync(CancellationToken ct)
    {
        if (EmpresaId is { } pedida) { await Acceso.ExigirAsync(pedida, ct); return pedida; }
        if (Filtrado) return null;
        var valores = await new ServicioEmpresaPredeterminada(_db)
            .ResolverAsync(UsuarioActual.Id(User), [], false, ct);
        var tomada = valores.FirstOrDefault(i => i != 0);
        return tomada == 0 ? null : tomada;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Aviso = TempData["Aviso"] as string;
        UltimaExitosa = await _servicio.UltimaExitosaAsync(ct);
        Ultima = await _servicio.UltimaAsync(ct);
        var visibles = await Acceso.EmpresasVisiblesAsync(ct, false);
        Empresas = [.. visibles.OrderBy(e => e.Rfc)];

        var empresaId = await ResolverEmpresaAsync(ct);
        // With no company the page shows only the update dates and the company list.
        if (empresaId is null) return;

        // Reads without tracking and copies just four fields into a new Empresa.
        Empresa = await _db.Empresas
            .AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new Empresa { Id = e.Id, Rfc = e.Rfc, RazonSocial = e.RazonSocial, Activa = e.Activa })
            .FirstOrDefaultAsync(ct);
        if (Empresa is null) return;

        // Written back so Consulta and the redirects carry the id even when it came from the
        // default.
        EmpresaId = Empresa.Id;

        Proveedores = await _servicio.ProveedoresAsync(Empresa.Id, IncluirHistorico, ct);
        // An Rfc in the query opens that supplier's invoices inline; Desplegado stays null when
        // nothing comes back.
        if (!string.IsNullOrWhiteSpace(Rfc))
            Desplegado = await _servicio.FacturasAsync(Empresa.Id, Rfc, ct);

        var destino = $"/Despacho?EmpresaIds={Empresa.Id}&Tipos={TipoPendiente.ProveedorEfos}&Vista=lista&Alcance=todos";
        // Cards and HayProveedores use the list before the Situacion filter, so counts cover every
        // situation; each card link swaps in its own situation through Consulta's otra.
        HayProveedores = Proveedores.Count > 0;
        Tarjetas = TarjetasEfos.Armar(Proveedores,
            s => "/Efos?" + Consulta(sinSituacion: false, otra: s, sinHistorico: false), destino);
        if (Situacion is { } sit)
            Proveedores = [.. Proveedores.Where(p => p.Situacion == sit)];

        // The company chip has no removal link, so it is not counted among the removable chips.
        var chips = new List<ChipFiltro> { new("Empresa: " + Empresa.Rfc, null) };
        if (IncluirHistorico) chips.Add(new ChipFiltro("Incluye desvirtuados y con sentencia", $"/Efos?{Consulta(false, null, true)}"));
        if (Situacion is { } s)
            chips.Add(new ChipFiltro($"Situación: {(s == SituacionEfos.Definitivo ? "Definitivo" : s == SituacionEfos.Presunto ? "Presunto" : s.ToString())}", $"/Efos?{Consulta(true)}"));
        // The clear-all link keeps only Filtrado and the company.
        FiltrosResumen = new FiltrosResumenModel(chips, "dx-filtros",
            chips.Count(c => c.UrlQuitar is not null),
            false, Ruta + $"?Filtrado=true&EmpresaId={Empresa.Id}");

        // The notice appears only when the situation filter emptied the list.
        ListaVacia = Situacion is not null && Proveedores.Count == 0
            ? new ListaVaciaModel("Ningún proveedor con esa situación", "Quita el filtro para ver todos los proveedores de la lista.", "Quitar filtro", "/Efos?" + Consulta(sinSituacion: true))
            : null;
    }

    /// <summary>Querystring conservando los filtros salvo los que el llamado indica cambiar o quitar.</summary>
    private string Consulta(bool sinSituacion = false, SituacionEfos? otra = null, bool sinHistorico = false)
    {
        // Filtrado and EmpresaId always go first; otra wins over sinSituacion. Example: EmpresaId
        // 5, IncluirHistorico true, Situacion Presunto and Consulta(sinSituacion: true) give
        // "Filtrado=true&EmpresaId=5&IncluirHistorico=true".
        var partes = new List<string> { "Filtrado=true", $"EmpresaId={EmpresaId}" };
        if (IncluirHistorico && !sinHistorico) partes.Add("IncluirHistorico=true");
        var sit = otra ?? (sinSituacion ? null : Situacion);
        // The situation goes out as its enum name.
        if (sit is not null) partes.Add($"Situacion={sit}");
        return string.Join("&", partes);
    }

    public async Task<IActionResult> OnGetFacturasAsync(int empresaId, string rfc, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        var facturas = await _servicio.FacturasAsync(empresaId, rfc, ct);
        // A null result from the service becomes a 404 instead of an empty partial.
        return facturas is null ? NotFound() : Partial("_FacturasEfos", facturas);
    }

    public async Task<IActionResult> OnGetExcelAsync(int empresaId, bool incluirHistorico, CancellationToken ct)
    {
        await Acceso.ExigirAsync(empresaId, ct);
        var rfc = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstOrDefaultAsync(ct);
        if (rfc is null) return NotFound();
        var bytes = await _servicio.ExcelAsync(empresaId, incluirHistorico, ct);
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"Efos_{rfc}.xlsx");
    }

    public async Task<IActionResult> OnPostActualizarAsync(CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        var limite = TimeSpan.FromMinutes(MinutosEntreActualizaciones);

        // Settings live in a single row with Id 1.
        var config = await _db.ConfiguracionesJob.FirstOrDefaultAsync(c => c.Id == 1, ct);
        var ultima = await _db.ActualizacionesEfos.AsNoTracking()
            .OrderByDescending(a => a.FechaUtc)
            .FirstOrDefaultAsync(ct);

        // A request stored inside the window with no update recorded since means a job is still
        // pending. Example: requested 10:00, now 10:12, last update 09:00 gives "hace 12 minutos";
        // a last update at 10:05 skips this case and goes to the next check.
        var pedidaRecien = config?.EfosSolicitadaUtc is { } solicitada
            && ahora - solicitada < limite
            && (ultima is null || ultima.FechaUtc < solicitada);

        string? aviso = null;
        if (pedidaRecien)
            aviso = $"La lista se pidió hace {Minutos(ahora - config!.EfosSolicitadaUtc!.Value)}; espera a que termine.";
        else if (ultima is not null && ahora - ultima.FechaUtc < limite)
            aviso = ultima.Estado == EstadoActualizacionEfos.Fallida
                ? $"El último intento falló hace {Minutos(ahora - ultima.FechaUtc)}; vuelve a intentar después de las {HoraMexico.DesdeUtc(ultima.FechaUtc + limite):HH:mm}."
                : $"La lista se actualizó hace menos de {MinutosEntreActualizaciones} minutos.";

        if (aviso is not null)
        {
            // Read by OnGetAsync after the redirect, which keeps the company and history filters.
            TempData["Aviso"] = aviso;
            return RedirectToPage(new { Filtrado = true, EmpresaId, IncluirHistorico });
        }

        // Creates the Id 1 row when missing; the time is saved before queueing so a second click
        // inside the window sees the request.
        config ??= (_db.ConfiguracionesJob.Add(new ConfiguracionJob { Id = 1 })).Entity;
        config.EfosSolicitadaUtc = ahora;
        await _db.SaveChangesAsync(ct);

        // The job gets CancellationToken.None so it is not bound to this request's lifetime.
        _jobs.Enqueue<ActualizacionEfosJob>(j => j.EjecutarAsync(OrigenActualizacionEfos.Manual, CancellationToken.None));
        TempData["Aviso"] = "Se pidió la lista al SAT; en unos minutos se actualiza.";
        return RedirectToPage(new { Filtrado = true, EmpresaId, IncluirHistorico });
    }

    private static string Minutos(TimeSpan t)
    {
        // Rounds down with a floor of one: 30 seconds gives "1 minuto", 12.9 minutes gives "12
        // minutos".
        var n = Math.Max(1, (int)Math.Floor(t.TotalMinutes));
        return n == 1 ? "1 minuto" : $"{n} minutos";
    }
}
