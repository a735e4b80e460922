/*
 * Manages the signed-in user's TOTP second factor, covering enrolment, recovery-code regeneration
 * and deactivation. Enrolment spans two requests. OnPostIniciarAsync creates a secret and has
 * AltaTotp.Preparar build the view in Alta, whose Token comes back in the form.
 * OnPostConfirmarAsync then recovers the secret with AltaTotp.Leer for the same user id and asks
 * ServicioSegundoFactor to activate it with the typed code. Recovery codes are set only by
 * confirmation and regeneration and are rendered in that same response, not after a redirect.
 * CargarEstadoAsync refreshes Activo and Exigido before every page render.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;
using DescargaXML.Web.Mcp;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Cuenta;

public class SegundoFactorModel : PageModel
{
    private readonly ServicioUsuarios _usuarios;
    private readonly ServicioSegundoFactor _segundoFactor;
    private readonly AltaTotp _alta;
public SegundoFactorModel(ServicioUsuarios usuarios, ServicioSegundoFactor segundoFactor, AltaTotp alta)
    {
        _usuarios = usuarios;
        _segundoFactor = segundoFactor;
        _alta = alta;
    }

    public bool Activo { get; private set; }
    public bool Exigido { get; private set; }
    public string? Aviso { get; private set; }
    public SegundoFactorAltaVista? Alta { get; private set; }
    public IReadOnlyList<string>? CodigosRecuperacion { get; private set; }

    /// <summary>
    /// SupportsGet lets the return address arrive in the query string on GET as well as in forms;
    /// Retorno exposes it after passing it through RetornoLocal.Validar.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    public string? Retorno => RetornoLocal.Validar(this, ReturnUrl);

    [BindProperty] public string? Token { get; set; }
    [BindProperty] public string? Codigo { get; set; }
    [BindProperty] public string? Password { get; set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        Aviso = TempData["Aviso"] as string;
        await CargarEstadoAsync(id.Value, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostIniciarAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        var usuario = await _usuarios.ObtenerAsync(id.Value, ct);
        // A missing user or an already active factor sends the browser back to GET without
        // starting a new enrolment.
        if (usuario is null || usuario.SegundoFactorActivo)
        {
            return RedirectToPage();
        }

        Alta = _alta.Preparar(usuario, Totp.GenerarSecreto());
        await CargarEstadoAsync(id.Value, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostConfirmarAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        var usuario = await _usuarios.ObtenerAsync(id.Value, ct);
        if (usuario is null)
        {
            return Challenge();
        }

        // A null secret means the posted Token could not be read for this user. It is reported as
        // an expired setup so the user starts over.
        var secreto = _alta.Leer(Token, id.Value);
        if (secreto is null)
        {
            ModelState.AddModelError(string.Empty, "La configuración caducó. Empieza de nuevo.");
            await CargarEstadoAsync(id.Value, ct);
            return Page();
        }

        var resultado = await _segundoFactor.ActivarAsync(
            id.Value,
            secreto,
            Codigo,
            HttpContext.Connection.RemoteIpAddress,
            ct);

        if (!resultado.Exito)
        {
            ModelState.AddModelError(
                string.Empty,
                resultado.Error ?? "El código no es correcto.");

            // The same secret is prepared again, so the user can retry the code without scanning a
            // new setup.
            Alta = _alta.Preparar(usuario, secreto);
            await CargarEstadoAsync(id.Value, ct);
            return Page();
        }

        CodigosRecuperacion = resultado.CodigosRecuperacion;
        await CargarEstadoAsync(id.Value, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostRegenerarAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        var resultado = await _segundoFactor.RegenerarCodigosAsync(
            id.Value,
            HttpContext.Connection.RemoteIpAddress,
            ct);

        // State is loaded before the result is checked because both outcomes re-render the page.
        await CargarEstadoAsync(id.Value, ct);

        if (!resultado.Exito)
        {
            ModelState.AddModelError(string.Empty, resultado.Error!);
            return Page();
        }

        CodigosRecuperacion = resultado.CodigosRecuperacion;
        return Page();
    }

    public async Task<IActionResult> OnPostDesactivarAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        var resultado = await _segundoFactor.DesactivarAsync(
            id.Value,
            Password,
            HttpContext.Connection.RemoteIpAddress,
            ct);

        // Cleared right after use so the password is not kept on the model for a re-render.
        Password = null;

        if (!resultado.Exito)
        {
            ModelState.AddModelError(string.Empty, resultado.Error!);
            await CargarEstadoAsync(id.Value, ct);
            return Page();
        }

        TempData["Aviso"] = "El segundo factor se desactivó.";
        return RedirectToPage();
    }

    private async Task CargarEstadoAsync(int usuarioId, CancellationToken ct)
    {
        var usuario = await _usuarios.ObtenerAsync(usuarioId, ct);
        // A user who can no longer be found is shown with the factor neither active nor required.
        Activo = usuario?.SegundoFactorActivo ?? false;
        Exigido = usuario?.ExigirSegundoFactor ?? false;
    }
}
