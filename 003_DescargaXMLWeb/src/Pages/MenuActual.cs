using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Las preferencias de menú de la petición en curso, guardadas en los <c>Items</c> del contexto
/// bajo <see cref="Clave"/>.
/// </summary>
public static class MenuActual
{
    /// <summary>
    /// Whatever stores the preferences must use this same key. A missing or wrongly typed value
    /// falls back to the defaults.
    /// </summary>
    public const string Clave = "dx:menu";

    /// <summary>Los del menú de esta página; si por lo que sea no están, los de fábrica.</summary>
    public static PreferenciasMenu De(HttpContext contexto) =>
        contexto.Items.TryGetValue(Clave, out var valor) && valor is PreferenciasMenu prefs
            ? prefs : PreferenciasMenu.PorOmision;
}
