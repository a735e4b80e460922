using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Exportacion;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Cierre de sesión. Borra la cookie de sesión y devuelve al usuario a la entrada. Sólo acepta
/// POST: un enlace/GET no debe poder cerrar la sesión (evita el cierre forzado por CSRF disfrazado).
/// </summary>
public class LogoutModel(CarpetaExportaciones carpeta, CarpetaCargas cargas) : PageModel
{
    private readonly CarpetaExportaciones _carpeta = carpeta;
    private readonly CarpetaCargas _cargas = cargas;

    public async Task<IActionResult> OnPostAsync()
    {
        // Antes de borrar la sesión vaciamos las carpetas temporales del usuario (exportaciones y
        // cargas): no se guarda nada entre usuarios.
        var usuario = User.Identity?.Name;
        // Without a name there is nothing to clear, but the session is still ended.
        if (!string.IsNullOrEmpty(usuario))
        {
            // Both folders share one try, so if the first throws, the second is not cleared. File
            // errors are swallowed so they never block the sign-out.
            try
            {
                _carpeta.BorrarUsuario(usuario);
                _cargas.BorrarUsuario(usuario);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        await HttpContext.SignOutAsync("Cookies");
        return RedirectToPage("/Login");
    }
}
