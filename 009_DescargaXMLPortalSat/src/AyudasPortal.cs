namespace DescargaXML.PortalSat;

/// <summary>Funciones puras comunes al portal: páginas de error, rutas y selectores del botón de e.firma.</summary>
internal static class AyudasPortal
{
    public static readonly string[] SelectoresBotonEfirma =
    {
        "#buttonFiel", "button:has-text(\"e.firma\")", "a:has-text(\"e.firma\")", "input[value*=\"e.firma\" i]", "text=e.firma",
    };

    /// <summary>
    /// Same list as SelectoresBotonEfirma minus the case-insensitive input[value] selector.
    /// </summary>
    public static readonly string[] SelectoresBotonEfirmaSonda =
    {
        "#buttonFiel", "button:has-text(\"e.firma\")", "a:has-text(\"e.firma\")", "text=e.firma",
    };

    /// <summary>¿La URL es una página de error del portal (ruta con «/Error/»)?</summary>
    public static bool EsPaginaDeError(string? url)
    {
        // Null, blank and relative URLs are never error pages. Only the path is checked; the query
        // and fragment are not.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return u.AbsolutePath.Contains("/Error/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>La URL sin consulta ni fragmento; "" si no es una URL absoluta.</summary>
    public static string RutaDe(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        return u.GetLeftPart(UriPartial.Path);
    }
}
