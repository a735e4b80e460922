/*
 * Admin-only page that shows and saves which CFDI and payroll alerts are switched on for one
 * company. GET loads the company read-only, checks the user's access to it and fills Apagadas with
 * the terms the service reports as disabled. POST receives the checked terms, splits them between
 * the two catalogs, saves each set and asks the pending-items notifier to recompute the company.
 * Both handlers repeat the administrator check in code and answer 404 before the access check when
 * the company id does not exist.
 */
using DescargaXML.Core;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pdf;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Reportes.Relacionados;
using DescargaXML.Core.Validaciones;
using DescargaXML.Core.Validaciones.Nomina;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Validaciones;

/// <summary>Gabinete propio de Validaciones: qué alertas se calculan y guardan para una empresa.</summary>
[Authorize(Policy = "SoloAdministrador")]
public class ConfigurarModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly ServicioValidaciones _servicio;
    private readonly IAvisoPendientes _aviso;

    public ConfigurarModel(AppDbContext db, ServicioValidaciones servicio, IAvisoPendientes aviso)
    {
        _db = db;
        _servicio = servicio;
        _aviso = aviso;
    }

    public Empresa? Empresa { get; private set; }

    /// <summary>Alertas apagadas en esta empresa: el término del catálogo del CFDI y el de nómina.</summary>
    public IReadOnlySet<string> Apagadas { get; private set; } = new HashSet<string>();

    public async Task<IActionResult> OnGetAsync(int empresaId, CancellationToken ct)
    {
        if (!RolActual.EsAdministrador(HttpContext)) return Forbid();
        Empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct);
        if (Empresa is null) return NotFound();
        await new AccesoEmpresas(_db, UsuarioActual.Id(User)).ExigirAsync(empresaId, ct);
        Apagadas = await _servicio.DesactivadasAsync(empresaId, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(int empresaId, string[]? encendidas, CancellationToken ct)
    {
        if (!RolActual.EsAdministrador(HttpContext)) return Forbid();
        var existe = await _db.Empresas.AnyAsync(e => e.Id == empresaId, ct);
        if (!existe) return NotFound();
        await new AccesoEmpresas(_db, UsuarioActual.Id(User)).ExigirAsync(empresaId, ct);
        // When no encendidas value is bound, for example a form posted with every box unchecked,
        // an empty selection is passed to both saves.
        var seleccion = encendidas ?? [];

        // Cada catálogo guarda solo sus términos; así ninguno borra los apagados del otro.
        var validaciones = seleccion.Where(c => CatalogoValidaciones.Buscar(c) is not null).ToHashSet();
        var nomina = seleccion.Where(c => CatalogoAlertasNomina.Buscar(c) is not null).ToHashSet();

        await _servicio.GuardarEncendidasAsync(empresaId, validaciones, ct);
        await _servicio.GuardarEncendidasNominaAsync(empresaId, nomina, ct);

        // Reevaluation runs only after both saves have finished, and it flags both sources because
        // either catalog may have changed.
        _aviso.Reevaluar([empresaId], FuentePendientes.Validaciones | FuentePendientes.Nomina);
        TempData["Aviso"] = "Validaciones guardadas.";
        return Redirect($"/Validaciones?EmpresaId={empresaId}");
    }
}
