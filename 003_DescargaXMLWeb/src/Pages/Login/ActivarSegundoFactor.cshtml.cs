/*
 * Serves the page where a user who has passed the password step, but has no active second factor,
 * enrols a TOTP secret and confirms it with a code. Both handlers first rebuild the pending step
 * from what _segundoPaso reads off the HttpContext. A missing or expired step sends the user to
 * /Login, and a user whose factor is already active goes on to /Login/Codigo. A POST reads back
 * the secret tied to Token, asks ServicioSegundoFactor to activate it, and on success erases the
 * step, records the login, signs in with the cookie scheme and renders the recovery codes. Wrong
 * codes count against both the user and the client IP.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Web.Mcp;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;


namespace DescargaXML.Web.Pages.Login
{
    [AllowAnonymous] // tras validar la contraseña, aún no hay sesión definitiva
    public class ActivarSegundoFactorModel : PageModel
    {
        private readonly ServicioInicioSesion _inicio;

        private readonly ServicioSegundoFactor _segundoFactor;

        private readonly LimitadorIntentosIp _limitador;

        private readonly SegundoPaso _segundoPaso;

        private readonly AltaTotp _alta;

        public ActivarSegundoFactorModel(
            ServicioInicioSesion inicio,
            ServicioSegundoFactor segundoFactor,
            LimitadorIntentosIp limitador,
            SegundoPaso segundoPaso,
            AltaTotp alta)
        {

            _inicio = inicio;

            _segundoFactor = segundoFactor;

            _limitador = limitador;

            _segundoPaso = segundoPaso;

            _alta = alta;
            Codigo = string.Empty;
        }

        [BindProperty]
        public string? Token { get; set; }

        [BindProperty]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Escribe el código de seis dígitos.")]
        public string Codigo { get; set; }

        // Lo que se muestra: secreto nuevo y su código QR
        public SegundoFactorAltaVista? Alta { get; private set; }

        public bool Bloqueado { get; private set; }

        // Codigos de respaldo: una sola vez, al confirmar la activación
        public IReadOnlyList<string>? CodigosRecuperacion { get; private set; }

        [BindProperty(SupportsGet = true)]
        public string? ReturnUrl { get; set; }

        /// <summary>
        /// Recomputed on every read. A null result means no usable return address, and the
        /// redirects then leave ReturnUrl out.
        /// </summary>
        public string? Retorno { get { return RetornoLocal.Validar(this, ReturnUrl); } }

        public string MensajeBloqueado { get { return "Tu acceso se bloqueó por varios intentos fallidos. Contacta a tu administrador para que lo desbloquee."; } }

        public async Task<IActionResult> OnGetAsync(CancellationToken ct)
        {
            // GET repeats the same step check as POST, so merely opening the page needs a valid
            // step. A blocked account is handled before anything else.
            ResultadoSegundoPaso paso = await PasoAsync(ct);
            if (paso.Bloqueado)
            {
                return PaginaBloqueada();
            }

            Usuario? usuario = paso.Usuario;

            if (usuario == null)
            {
                return RedirectToPage("/Login");
            }

            if (usuario.SegundoFactorActivo)
            {
                string? retorno = Retorno;
                return retorno == null ? RedirectToPage("/Login/Codigo") : RedirectToPage("/Login/Codigo", new { ReturnUrl = retorno });
            }
            // A new random secret is generated on every GET, so each reload shows a different
            // secret and QR.
            Alta = _alta.Preparar(usuario, Totp.GenerarSecreto());
            return Page();
        }

        public async Task<IActionResult> OnPostAsync(CancellationToken ct)
        {
            ResultadoSegundoPaso paso = await PasoAsync(ct);
            if (paso.Bloqueado)
            {
                return PaginaBloqueada();
            }

            Usuario? usuario = paso.Usuario;

            if (usuario == null)
            {
                return RedirectToPage("/Login");
            }

            if (usuario.SegundoFactorActivo)
            {
                string? retorno = Retorno;
                return retorno == null ? RedirectToPage("/Login/Codigo") : RedirectToPage("/Login/Codigo", new { ReturnUrl = retorno });
            }
            // The IP check runs after the step checks and before the secret is read. A blocked IP
            // therefore spends no code attempt.
            System.Net.IPAddress ip = HttpContext.Connection.RemoteIpAddress;
            if (_limitador.EstaBloqueada(ip))
            {
                return FalloDeInicio(usuario);
            }

            // The secret is looked up by the posted Token together with the user's id. A null
            // result is treated as an expired setup.
            byte[]? secreto = _alta.Leer(Token, usuario.Id);
            if (secreto == null)
            {
                // El QR de antes ya caducó: se muestra otro secreto sin gastar un intento.
                Alta = _alta.Preparar(usuario, Totp.GenerarSecreto());
                ModelState.AddModelError(string.Empty, "La configuración caducó. Escanea el código nuevo y vuelve a escribirlo.");
                return Page();
            }

            ResultadoSegundoFactor resultado = await _segundoFactor.ActivarAsync(usuario.Id, secreto, Codigo, ip, ct);
            if (!resultado.Exito)
            {
                // Only this exact error text counts as a failed attempt. Any other error from
                // ActivarAsync is shown without touching the user or IP counters. The user failure
                // is recorded first and the IP failure second, and an IP lock is logged under the
                // user name.
                if (resultado.Error == "El código no es correcto.")
                {
                    bool bloqueo = await _inicio.RegistrarFalloCodigoAsync(usuario, ip, ct);
                    if (_limitador.RegistrarFallo(ip))
                    {
                        await _inicio.RegistrarBloqueoIpAsync(usuario.NombreUsuario, ip, ct);
                    }

                    // A user lock ends here with the blocked page, so the secret is not shown
                    // again.
                    if (bloqueo)
                    {
                        return PaginaBloqueada();
                    }
                }

                // Mismo secreto para el reintento: no hay que volver a escanear.
                Alta = _alta.Preparar(usuario, secreto);
                ModelState.AddModelError(string.Empty, resultado.Error ?? "El código no es correcto.");
                return Page();
            }

            // With the step erased, a later visit to this page finds no step and redirects to
            // /Login.
            _segundoPaso.Borrar(HttpContext);
            await _inicio.RegistrarExitoAsync(usuario, ip, ct);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, PrincipalUsuario.Crear(usuario));
            // The codes are rendered in this same response instead of after a redirect, so this
            // page is the only place they appear.
            CodigosRecuperacion = resultado.CodigosRecuperacion;
            return Page();
        }

        // Vigencia y candado de la contraseña, igual que en Codigo.
        private async Task<ResultadoSegundoPaso> PasoAsync(CancellationToken ct)
        {
            DatosSegundoPaso? datos = _segundoPaso.Leer(HttpContext);
            // No stored step yields (null, false): no user and not blocked. Otherwise
            // EvaluarSegundoPasoAsync judges the stored user id together with its seal.
            ResultadoSegundoPaso paso = datos == null ? new ResultadoSegundoPaso(null, false) : await _inicio.EvaluarSegundoPasoAsync(datos.UsuarioId, datos.Sello, ct);
            // The step is erased whenever no user comes back, including the blocked case, so later
            // requests start from no step.
            if (paso.Usuario == null)
            {
                _segundoPaso.Borrar(HttpContext);
            }

            return paso;
        }

        /// <summary>
        /// The user stays on this page with Bloqueado set instead of being redirected. Because the
        /// step is erased, any further attempt must begin again at the password login.
        /// </summary>
        private IActionResult PaginaBloqueada()
        {
            _segundoPaso.Borrar(HttpContext);
            Bloqueado = true;
            return Page();
        }

        /// <summary>
        /// A blocked IP gets the same message as a wrong password, plus a fresh secret for the
        /// form.
        /// </summary>
        private IActionResult FalloDeInicio(Usuario usuario)
        {
            Alta = _alta.Preparar(usuario, Totp.GenerarSecreto());
            ModelState.AddModelError(
                string.Empty,
                "Usuario o contraseña incorrectos. Después de varios intentos fallidos el acceso se bloquea 15 minutos.");
            return Page();
        }

    }

}
