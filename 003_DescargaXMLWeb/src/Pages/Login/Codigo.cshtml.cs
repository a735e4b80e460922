/*
 * Handles the second login step for users whose second factor is already active. It reads the
 * pending step left by the password login, verifies the submitted code, and on success erases the
 * step, records the login, signs in with the cookie scheme and redirects. Failed codes are counted
 * per user and per IP. A user lock shows the blocked page, while an IP lock is reported with the
 * wrong-password message. Without a valid step, GET sends the user back to /Login and keeps a
 * valid ReturnUrl.
 */
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Web.Mcp;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;


namespace DescargaXML.Web.Pages.Login
{
    [AllowAnonymous] // al llegar aquí solo existe la cookie temporal del segundo paso
    public class CodigoModel : PageModel
    {
        private readonly ServicioInicioSesion _inicio;

        private readonly ServicioSegundoFactor _segundoFactor;

        private readonly LimitadorIntentosIp _limitador;

        private readonly SegundoPaso _segundoPaso;

        public CodigoModel(
            ServicioInicioSesion inicio,
            ServicioSegundoFactor segundoFactor,
            LimitadorIntentosIp limitador,
            SegundoPaso segundoPaso)
        {

            _inicio = inicio;

            _segundoFactor = segundoFactor;

            _limitador = limitador;

            _segundoPaso = segundoPaso;
            Codigo = string.Empty;
        }

        [BindProperty]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Escribe el código.")]
        public string Codigo { get; set; }

        public bool Bloqueado { get; private set; }

        [BindProperty(SupportsGet = true)]
        public string? ReturnUrl { get; set; }

        public string MensajeBloqueado { get { return "Tu acceso se bloqueó por varios intentos fallidos. Contacta a tu administrador para que lo desbloquee."; } }

        public async Task<IActionResult> OnGetAsync(CancellationToken ct)
        {
            ResultadoSegundoPaso paso = await PasoAsync(ct);
            if (paso.Bloqueado)
            {
                return PaginaBloqueada();
            }

            // A step that exists but is not blocked renders the code form. No step, or an expired
            // one, goes back to /Login.
            return paso.Usuario == null ? IrALogin() : Page();
        }

        public async Task<IActionResult> OnPostAsync(CancellationToken ct)
        {
            // Validation runs first, so an empty code re-renders the form without evaluating the
            // step or touching any counter.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            var ip = HttpContext.Connection.RemoteIpAddress;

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

            // A blocked IP gets the generic password message before the code is verified, so
            // nothing is counted against the user.
            if (_limitador.EstaBloqueada(ip))
            {
                return FalloDeInicio();
            }

            bool correcto = await _segundoFactor.VerificarCodigoAsync(usuario, Codigo, ip, ct);
            if (correcto)
            {

                _segundoPaso.Borrar(HttpContext);
                await _inicio.RegistrarExitoAsync(usuario, ip, ct);
                await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, PrincipalUsuario.Crear(usuario));
                // The return address is validated again at redirect time. If it is missing or
                // rejected the user lands on /Index. Otherwise LocalRedirect is used.
                string? retorno = RetornoLocal.Validar(this, ReturnUrl);
                return retorno == null ? RedirectToPage("/Index") : LocalRedirect(retorno);
            }

            // Same order as on the activation page: the user failure is recorded first, then the
            // IP failure. An IP that crosses its limit is logged under the user name.
            bool bloqueoUsuario = await _inicio.RegistrarFalloCodigoAsync(usuario, ip, ct);
            if (_limitador.RegistrarFallo(ip))
            {
                await _inicio.RegistrarBloqueoIpAsync(usuario.NombreUsuario, ip, ct);
            }

            if (bloqueoUsuario)
            {
                return PaginaBloqueada();
            }

            // The step is left intact here, so the user can retry without entering the password
            // again.
            ModelState.AddModelError(string.Empty, "El código no es correcto.");
            return Page();
        }

        // Vigencia del paso y candado de la contraseña.
        private async Task<ResultadoSegundoPaso> PasoAsync(CancellationToken ct)
        {
            // No stored step yields (null, false). Any result without a user erases the stored
            // step, including a blocked one.
            DatosSegundoPaso? datos = _segundoPaso.Leer(HttpContext);
            ResultadoSegundoPaso paso = datos == null ? new ResultadoSegundoPaso(null, false) : await _inicio.EvaluarSegundoPasoAsync(datos.UsuarioId, datos.Sello, ct);
            if (paso.Usuario == null)
            {
                _segundoPaso.Borrar(HttpContext);
            }

            return paso;
        }

        /// <summary>
        /// The step is erased and the page renders with Bloqueado set. Unlocking is left to an
        /// administrator, per MensajeBloqueado.
        /// </summary>
        private IActionResult PaginaBloqueada()
        {
            _segundoPaso.Borrar(HttpContext);
            Bloqueado = true;
            return Page();
        }

        private IActionResult IrALogin()
        {
            // Keeps a validated ReturnUrl so it survives the trip back to the password page.
            string? retorno = RetornoLocal.Validar(this, ReturnUrl);
            return retorno == null ? RedirectToPage("/Login") : RedirectToPage("/Login", new { ReturnUrl = retorno });
        }

        private IActionResult FalloDeInicio()
        {
            // Same wording as a wrong password. No secret needs to be prepared here, unlike on the
            // activation page.
            ModelState.AddModelError(
                string.Empty,
                "Usuario o contraseña incorrectos. Después de varios intentos fallidos el acceso se bloquea 15 minutos.");
            return Page();
        }

    }

}
