/*
 * Lets the signed-in user view and change their email notice settings (frequency plus the Baja and
 * Media flags) and request an immediate summary. GET loads the stored settings and any message
 * left in TempData. Both POST handlers redirect back to GET on success and carry the message
 * through TempData, while a failed save re-renders the page directly with the posted values.
 */
using DescargaXML.Core.Avisos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Cuenta;

public class AvisosModel : PageModel
{
    private readonly ServicioUsuarios _usuarios;
    private readonly AvisosCorreoJob _job;
    private readonly ServicioCampana _campana;

    public AvisosModel(
        ServicioUsuarios usuarios,
        AvisosCorreoJob job,
        ServicioCampana campana)
    {
        _usuarios = usuarios;
        _job = job;
        _campana = campana;
    }

    public string? Aviso { get; private set; }
    public string? Error { get; private set; }
    public bool TieneCorreo { get; private set; }

    [BindProperty] public FrecuenciaAvisos Frecuencia { get; set; } = FrecuenciaAvisos.Diario;
    [BindProperty] public bool Baja { get; set; }
    [BindProperty] public bool Media { get; set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null) return Challenge();

        var usuario = await _usuarios.ObtenerAsync(id.Value, ct);
        if (usuario is null) return Challenge();

        // Messages written by the POST handlers before their redirect are picked up here; reading
        // a TempData entry consumes it.
        Aviso = TempData["Aviso"] as string;
        Error = TempData["Error"] as string;
        Frecuencia = usuario.FrecuenciaAvisos;
        Baja = usuario.AvisosBaja;
        Media = usuario.AvisosMedia;
        // Only whether an email exists is exposed, not the address itself; a whitespace-only
        // address counts as none.
        TieneCorreo = !string.IsNullOrWhiteSpace(usuario.Correo);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null) return Challenge();

        var error = await _usuarios.GuardarAvisosAsync(
            id.Value, Frecuencia, Baja, Media, ct);
        // A non-null string from GuardarAvisosAsync is the error to show. The page re-renders
        // instead of redirecting, so TieneCorreo must be recomputed here because OnGetAsync did
        // not run.
        if (error is not null)
        {
            Error = error;
            var usuario = await _usuarios.ObtenerAsync(id.Value, ct);
            TieneCorreo = usuario is not null && !string.IsNullOrWhiteSpace(usuario.Correo);
            return Page();
        }

        _campana.Olvidar(id.Value);
        TempData["Aviso"] = "Tus avisos quedaron guardados.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEnviarAhoraAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null) return Challenge();

        // Success or failure, the handler redirects so a refresh does not resend the summary
        // request; the outcome travels in TempData.
        var error = await _job.EnviarResumenAhoraAsync(id.Value, ct);
        if (error is null) TempData["Aviso"] = "Te enviamos tu resumen de hoy.";
        else TempData["Error"] = error;
        return RedirectToPage();
    }
}
