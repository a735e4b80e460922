using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Empresas;

/// <summary>
/// Solicitudes de eliminación que siguen corriendo: en cola, respaldando o borrando.
/// Una solicitud más vieja que
/// <see cref="ServicioEliminacionEmpresa.DuracionMaximaSolicitud"/> se da por perdida.
/// </summary>
public static class EliminacionEmpresaVista
{
    /// <summary>
    /// Only queued, backing-up or deleting requests count, and only those requested within
    /// DuracionMaximaSolicitud; older ones are treated as lost even if their state still says
    /// running. The cutoff is computed in UTC to match SolicitadaUtc.
    /// </summary>
    public static IQueryable<SolicitudEliminacionEmpresa> Activas(
        AppDbContext db, DateTime ahoraUtc) =>
        db.SolicitudesEliminacionEmpresa.AsNoTracking()
          .Where(s => s.SolicitadaUtc >= ahoraUtc - ServicioEliminacionEmpresa.DuracionMaximaSolicitud
              && (s.Estado == EstadoEliminacionEmpresa.Pendiente
                  || s.Estado == EstadoEliminacionEmpresa.Respaldando
                  || s.Estado == EstadoEliminacionEmpresa.Borrando));

    /// <summary>Texto del paso en que va una solicitud que sigue corriendo.</summary>
    public static string Texto(EstadoEliminacionEmpresa estado) => estado switch
    {
        EstadoEliminacionEmpresa.Pendiente => "en cola",
        EstadoEliminacionEmpresa.Respaldando => "haciendo el respaldo previo",
        EstadoEliminacionEmpresa.Borrando => "borrando los datos de la empresa",
        _ => "sin terminar"
    };
}

/// <summary>
/// Listado de las empresas.
/// </summary>
[Authorize(Policy = "SoloAdministrador")]
public class IndexModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public IList<Empresa> Empresas { get; private set; } = [];

    /// <summary>Ids de las empresas cuya eliminación sigue corriendo.</summary>
    public IReadOnlySet<int> EliminacionEnCurso { get; private set; } = new HashSet<int>();

    public IndexModel(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>Mensaje de la página anterior, leído de <c>TempData</c>.</summary>
    public string? Aviso { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Reading TempData marks the entry for removal, so the notice appears only on this
        // request.
        Aviso = TempData["Aviso"] as string;
        Empresas = await _db.Empresas.OrderBy(e => e.Rfc).ToListAsync(ct);
        // Time comes from the injected TimeProvider so it can be fixed in tests. The set collapses
        // several active requests for one company into a single id.
        EliminacionEnCurso = (await EliminacionEmpresaVista.Activas(
            _db, _reloj.GetUtcNow().UtcDateTime).Select(s => s.EmpresaId).ToListAsync(ct))
            .ToHashSet();
    }
}
