using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages;

/// <summary>Página de "acceso denegado" (403).</summary>
public class SinAccesoModel : PageModel
{
    /// <summary>
    /// Renders the page body while still reporting 403 to the client.
    /// </summary>
    public void OnGet() => Response.StatusCode = 403;
}
