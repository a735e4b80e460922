using DescargaXML.Web.Legal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Licencia;

/// <summary>
/// Contrato de uso y licencias de los componentes de terceros. MiddlewareLicencia la deja abierta
/// aunque la licencia esté bloqueada; pide sesión como las demás.
/// </summary>
public class ContratoModel(ServicioComponentesLegales legales) : PageModel
{
    /// <summary>Los textos más grandes se abren en otra pestaña en vez de mostrarse en la página.</summary>
    public const long TamanoEnPagina = 16 * 1024;

    /// <summary>Un archivo más grande que esto no es un texto de licencia normal y no se sirve.</summary>
    public const long TamanoMaximo = 1024 * 1024;

    public IReadOnlyList<ComponenteLegal> Componentes { get; private set; } = [];

    public void OnGet() => Componentes = legales.Componentes;

    public long Tamano(string archivo) => legales.Tamano(archivo);

    public string? Texto(string archivo) => legales.Texto(archivo);

    public IActionResult OnGetTexto(string? archivo)
    {
        if (string.IsNullOrEmpty(archivo)) return NotFound();
        long tamano = legales.Tamano(archivo);
        if (tamano < 0 || tamano > TamanoMaximo) return NotFound();
        string? texto = legales.Texto(archivo);
        return texto is null ? NotFound() : Content(texto, "text/plain; charset=utf-8");
    }
}
