using System.ComponentModel.DataAnnotations;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Web.Mcp;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Página de inicio de sesión. Verifica la contraseña y, si el usuario tiene activo o debe activar
/// el segundo factor, lo lleva a la página de ese paso.
///
/// <para><b>Seguridad</b>: cuando el usuario no existe, está inactivo, está bloqueado o su
/// contraseña es incorrecta, el formulario vuelve con <b>un solo mensaje igual para todos</b> (no
/// revela qué falló). El bloqueo por intentos fallidos lo aplica el servicio; esta página además
/// cuenta los fallos <b>por IP</b>.</para>
/// </summary>
[AllowAnonymous]
public class LoginModel(
    ServicioInicioSesion inicio,
    LimitadorIntentosIp limitador,
    SegundoPaso segundoPaso) : PageModel
{
    private readonly ServicioInicioSesion _inicio = inicio;
    private readonly LimitadorIntentosIp _limitador = limitador;
    private readonly SegundoPaso _segundoPaso = segundoPaso;

    [BindProperty] [Required(ErrorMessage = "El usuario es obligatorio.")]
    public string Usuario { get; set; } = string.Empty;

    [BindProperty] [Required(ErrorMessage = "La contraseña es obligatoria.")]
    public string Password { get; set; } = string.Empty;

    /// <summary>Dónde llevar al usuario al entrar; se conserva hasta iniciar sesión.</summary>
    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        var ip = HttpContext.Connection.RemoteIpAddress;

        // The address is checked before the password, so a blocked address never reaches
        // verification and gets the same message as a wrong password.
        if (_limitador.EstaBloqueada(ip))
        {
            return FalloDeInicio(); // no informa de dónde vino el rechazo
        }

        var resultado = await _inicio.VerificarContrasenaAsync(Usuario, Password, ip, ct);

        // A null user covers every kind of rejection, so each one counts against the address.
        if (resultado.Usuario is null)
        {
            // Hay que registrar el bloqueo extra ANTES de responder, para que el usuario no pueda
            // reintentar mientras el servidor “tarda en decidir”.
            if (_limitador.RegistrarFallo(ip))
            {
                await _inicio.RegistrarBloqueoIpAsync(Usuario, ip, ct);
            }

            return FalloDeInicio();
        }

        // An active second factor wins over a required one, so a user with both goes to code
        // entry, not activation. Neither branch signs in or records success yet.
        if (resultado.Usuario.SegundoFactorActivo)
        {
            _segundoPaso.Emitir(HttpContext, resultado.Usuario);
            return IrA("/Login/Codigo");
        }

        if (resultado.Usuario.ExigirSegundoFactor)
        {
            _segundoPaso.Emitir(HttpContext, resultado.Usuario);
            return IrA("/Login/ActivarSegundoFactor");
        }

        await _inicio.RegistrarExitoAsync(resultado.Usuario, ip, ct);
        await HttpContext.SignInAsync("Cookies", PrincipalUsuario.Crear(resultado.Usuario));

        // ReturnUrl comes from the form or query, so it is validated here. When it is rejected or
        // absent, the user lands on /Index.
        var retorno = RetornoLocal.Validar(this, ReturnUrl);
        return retorno is null ? RedirectToPage("/Index") : LocalRedirect(retorno);
    }

    /// <summary>Sigue a la página del siguiente paso arrastrando, si lo había, el destino donde
    /// pedía entrar. Va por query y no por propiedad: desde el POST no se puede poner una propiedad
    /// de la página siguiente.</summary>
    private IActionResult IrA(string pagina)
    {
        // Only a validated target is passed on. Otherwise the next page gets no ReturnUrl at all.
        var retorno = RetornoLocal.Validar(this, ReturnUrl);
        return retorno is null ? RedirectToPage(pagina) : RedirectToPage(pagina, new { ReturnUrl = retorno });
    }

    private IActionResult FalloDeInicio()
    {
        // Mismo mensaje falle lo que falle: no facilitamos la enumeración de usuarios.
        ModelState.AddModelError(string.Empty,
            "Usuario o contraseña incorrectos. Después de varios intentos fallidos el acceso se bloquea 15 minutos.");
        return Page();
    }
}
