/*
 * Lets a signed-in user view, enable, disable and regenerate codes for their second factor, all
 * from one page. Each handler resolves the user from the request, calls the second-factor service
 * and sets the view properties before rendering, because nothing persists between requests except
 * TempData and cookies. Enabling takes two posts: Iniciar issues a token and secret, and Confirmar
 * sends that token back with a test code. The return target lives in TempData and is rewritten in
 * each handler so it is carried forward across requests.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Cuenta;

/// <summary>
/// Administra el segundo factor del usuario: ver si está activo,
/// darlo de alta —con un código de prueba de su app de códigos— y desactivarlo
/// con su contraseña. Sin restablecimiento en lote: yo no tengo su contraseña.
/// </summary>
[Authorize]
public class SegundoFactorModel(
    ICuentaUsuarioService cuenta,
    ISegundoFactorService segundoFactor) : PageModel
{
    /// <summary>
    /// Message for a failed POST; it stays null on success and on GET.
    /// </summary>
    public string? Aviso { get; private set; }

    // Visibles una sola vez, justo después de confirmar el alta: son la única
    // recuperación si se pierde el celular. Se guardan hasheados; nunca de nuevo.
    public IReadOnlyList<string>? CodigosRecuperacion { get; private set; }

    /// <summary>
    /// Filled only by OnPostIniciar, so the QR and secret appear only in the response to that post.
    /// </summary>
    public SegundoFactorAltaVista? Alta { get; private set; }

    /// <summary>
    /// The model is rebuilt on every request, so each handler sets this before calling Page().
    /// </summary>
    public bool Activo { get; private set; }

    /// <summary>Campo de la contraseña en el formulario para desactivar.</summary>
    public string? Password { get; set; }

    /// <summary>
    /// Lo exige un administrador. Una sola regla para que
    /// las vistas y el POST no se contradigan.
    /// </summary>
    public bool Exigido => cuenta.Resolver(User)?.SegundoFactorRequerido == true;

    /// <summary>
    /// A dónde volver tras activarlo (las páginas con el aviso y la opción a la
    /// mano). Viaja de GET a POST: dura en el TempData hasta usarlo; si alguien
    /// lo cambia, no importa, no es un destino de confianza.
    /// </summary>
    public string? Retorno
    {
        // Peek reads the value without marking it for deletion, so it stays available to later
        // requests.
        get => TempData.Peek(PaginaConexion.Retorno) as string;
        set => TempData[PaginaConexion.Retorno] = value;
    }

    /// <summary>
    /// An empty retorno leaves any earlier TempData value untouched.
    /// </summary>
    public IActionResult OnGet(string? retorno = null)
    {
        // retorno solo vale una vez: se consume aquí, y el Peek de arriba no lo
        // toca, para que el aviso y la tarjeta de esta misma página lo vean.
        if (!string.IsNullOrEmpty(retorno))
        {
            Retorno = retorno;
        }

        var usuario = cuenta.Resolver(User);
        if (usuario is null)
        {
            // A request whose user cannot be resolved gets Forbid, not a page.
            return Forbid();
        }

        Activo = usuario.SegundoFactorActivo;
        return Page();
    }

    /// <summary>Muestra el QR y el secreto para que el usuario lo capture en su app.</summary>
    public IActionResult OnPostIniciar()
    {
        var usuario = cuenta.Resolver(User);
        if (usuario is null)
        {
            return Forbid();
        }

        // The token ties this secret to the later confirmation; the form must post it back to
        // OnPostConfirmar.
        var (token, secreto) = segundoFactor.IniciarAlta(usuario.Id);
        // Writes the current value back into TempData so the next POST still sees it.
        Retorno = Retorno;
        Alta = new SegundoFactorAltaVista(
            token, secreto, segundoFactor.InstruccionManual(secreto), segundoFactor.UriOtp(secreto));
        Activo = usuario.SegundoFactorActivo;
        return Page();
    }

    /// <summary>Confirma con un código de prueba y enseña los de recuperación una vez.</summary>
    public IActionResult OnPostConfirmar(string? token, string? codigo)
    {
        var usuario = cuenta.Resolver(User);
        if (usuario is null)
        {
            return Forbid();
        }

        // A missing token or code becomes an empty string, so the service always gets non-null
        // arguments.
        if (!segundoFactor.ConfirmarAlta(usuario.Id, token ?? "", codigo ?? ""))
        {
            Aviso = "El código no coincide o la activación expiró. Vuelve a generar el QR e inténtalo de nuevo.";
            Activo = usuario.SegundoFactorActivo;
            Retorno = Retorno;
            return Page();
        }

        // Recién confirmado el alta: la conexión también cuenta como segundo factor,
        // y admite refrescos que pidan placa.
        Response.Cookies.Append(
            SegundoFactorService.CookieFrescos,
            "1",
            PaginaConexion.OpcionesCookieFrescos(HttpContext.Request.IsHttps));
        // Read from the service right after ConfirmarAlta succeeded in this same request.
        CodigosRecuperacion = segundoFactor.CodigosRecuperacion;
        // Set directly because usuario was resolved before the confirmation and may still report
        // the old state.
        Activo = true;
        Retorno = Retorno;
        return Page();
    }

    /// <summary>Desactiva con la contraseña del usuario, sin el segundo factor a medias.</summary>
    public async Task<IActionResult> OnPostDesactivarAsync(string? password)
    {
        var usuario = cuenta.Resolver(User);
        if (usuario is null)
        {
            return Forbid();
        }

        // Sin esto, la cookie del segundo factor quedaría viva un día
        // aunque el factor ya no exista; el filtro global la ataría al siguiente.
        Response.Cookies.Delete(
            SegundoFactorService.CookieFrescos, new CookieOptions { Path = PaginaConexion.PathAcceso });

        // The cookie was already deleted above, so even a wrong password ends with the cookie
        // removed.
        if (!await segundoFactor.DesactivarAsync(usuario.Id, password ?? ""))
        {
            Aviso = "No se pudo desactivar: revisa la contraseña.";
            Activo = usuario.SegundoFactorActivo;
            Retorno = Retorno;
            return Page();
        }

        // Redirects to this page's GET, which reloads Activo from the user instead of rendering
        // this POST's state.
        return RedirectToPage();
    }

    /// <summary>Tira los códigos de recuperación viejos y enseña los nuevos una vez.</summary>
    public IActionResult OnPostRegenerar()
    {
        var usuario = cuenta.Resolver(User);
        if (usuario is null)
        {
            return Forbid();
        }

        // Regenerating requires an active factor; otherwise no codes are created.
        if (!usuario.SegundoFactorActivo)
        {
            // El usuario está parado en un formulario del alta: su cookie de
            // frescos no puede sostenerse sin un factor que cubrir. Sin esto,
            // el filtro se la quitaría en su siguiente petición y lo sacaría
            // de /Conexion, bien pronto pero sin explicación.
            Response.Cookies.Delete(
                SegundoFactorService.CookieFrescos, new CookieOptions { Path = PaginaConexion.PathAcceso });
            Aviso = "Primero da de alta el segundo factor; los códigos se generan al activarlo.";
            Activo = false;
            Retorno = Retorno;
            return Page();
        }

        // The service returns the new codes, and only this response shows them.
        CodigosRecuperacion = segundoFactor.RegenerarCodigosRecuperacion(usuario.Id);
        Activo = true;
        Retorno = Retorno;
        return Page();
    }
}

/// <summary>Lo que se muestra mientras se captura la llave en la app de códigos.</summary>
public record SegundoFactorAltaVista(string Token, string Secreto, string Instruccion, string UriOtp);
