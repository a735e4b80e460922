using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Valida URLs de retorno antes de redirigir. <see cref="IUrlHelper.IsLocalUrl"/> ya rechaza
/// ruta protocolo-relativa (<c>//host</c>) y esquemas como <c>javascript:</c>; este helper
/// solo evita aceptar valores vacíos o excesivos antes de redirigir al login.
/// </summary>
public static class RetornoLocal
{
    public static string? Validar(IUrlHelper url, string? retorno)
    {
        // Empty values and values over 4096 characters are refused before IsLocalUrl runs. A null
        // result means the caller must not redirect to it.
        if (string.IsNullOrEmpty(retorno) || retorno.Length > 4096 || !url.IsLocalUrl(retorno))
        {
            return null;
        }

        return retorno;
    }

    public static string? Validar(PageModel pagina, string? retorno)
    {
        return string.IsNullOrEmpty(retorno) ? null : Validar(pagina.Url, retorno);
    }
}
