using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>Índice de los reportes disponibles.</summary>
public class IndexModel : PageModel
{
    /// <summary>
    /// Reads no filters and no data.
    /// </summary>
    public void OnGet()
    {
        // La página estática ya contiene todo lo necesario.
    }
}
