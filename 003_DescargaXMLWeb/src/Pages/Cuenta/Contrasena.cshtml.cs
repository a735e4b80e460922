/*
 * Changes the signed-in user's password through ServicioUsuarios. On success it signs the user in
 * again with the cookie scheme, using a principal built from the updated user, and then redirects
 * with a TempData notice.
 */
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Cuenta;

public class ContrasenaModel : PageModel
{
    private readonly ServicioUsuarios _servicio;

    public ContrasenaModel(ServicioUsuarios servicio) => _servicio = servicio;

    public string? Aviso { get; private set; }

    [BindProperty] public string? Actual { get; set; }
    [BindProperty] public string? Nueva { get; set; }
    [BindProperty] public string? Confirmar { get; set; }

    public void OnGet() => Aviso = TempData["Aviso"] as string;

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null) return Challenge();

        var r = await _servicio.CambiarPasswordAsync(id.Value, Actual, Nueva, Confirmar, ct);
        // Cleared before either branch so the model never carries the typed passwords back into a
        // re-rendered page.
        Actual = Nueva = Confirmar = null;
        if (!r.Exito)
        {
            ModelState.AddModelError(string.Empty, r.Error!);
            return Page();
        }

        // Reissues the authentication cookie from r.Usuario, which is dereferenced on the
        // assumption that it is set whenever Exito is true.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            PrincipalUsuario.Crear(r.Usuario!));

        TempData["Aviso"] = "Tu contraseña se cambió.";
        return RedirectToPage();
    }
}
