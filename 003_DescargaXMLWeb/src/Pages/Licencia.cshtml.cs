using System;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Licencias;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Página Licencia. Punto único para que el operador vea el estado de su licencia y pueda activarla, registrar el equipo o renovarla.
/// </summary>
[Authorize(Policy = "SoloAdministrador")]
public class LicenciaModel : PageModel
{
    private readonly ServicioLicencia _servicio;

    public LicenciaModel(ServicioLicencia servicio)
    {
        _servicio = servicio;
    }

    /// <summary>Estado actual de la licencia.</summary>
    public EstadoLicenciaActual Estado { get; private set; }

    /// <summary>Mensaje de la última acción, por ejemplo el éxito o el error del registro.</summary>
    public string Mensaje { get; private set; }

    /// <summary>
    /// Versión del producto que este equipo está usando.
    /// </summary>
    public string Version => VersionProducto.Actual;

    /// <summary>La clave escrita por el operador para activar.</summary>
    [BindProperty]
    public string Clave { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Estado = await _servicio.ObtenerEstadoAsync(ct);
    }

    public async Task<IActionResult> OnPostActivarAsync(CancellationToken ct)
    {
        // A missing key is sent to the service as an empty string rather than null, so the
        // service's own check reports the error.
        var r = await _servicio.ActivarAsync(Clave ?? "", ct);
        if (r.Exito)
        {
            Mensaje = "Licencia activada.";
            // The typed key is cleared only after success. After a failure it stays in the form so
            // the operator can correct it.
            Clave = null;
        }
        else
        {
            // The error is attached to the Clave field so it appears beside the key input instead
            // of in Mensaje.
            ModelState.AddModelError(nameof(Clave), r.Error);
        }

        // Every handler reloads the state after acting, whether it succeeded or failed, because
        // Estado is set only by the handlers and the page shows the result.
        Estado = await _servicio.ObtenerEstadoAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostRegistrarAsync(CancellationToken ct)
    {
        var r = await _servicio.RegistrarAsync(ct);
        // On failure the service's error text is added after a fixed prefix.
        Mensaje = r.Exito ? "Equipo registrado con Orvane." : "No se pudo registrar: " + r.Error;
        Estado = await _servicio.ObtenerEstadoAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostRenovarAsync(CancellationToken ct)
    {
        var r = await _servicio.RenovarAsync(ct);
        Mensaje = r.Exito ? "Licencia renovada." : "No se pudo renovar: " + r.Error;
        Estado = await _servicio.ObtenerEstadoAsync(ct);
        return Page();
    }
}
