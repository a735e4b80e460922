/*
 * Decides whether the filters panel starts open and turns that state into a CSS class string and
 * an error marker attribute. The HttpContext overloads read the user's hidden-filters flag and the
 * summary model, then call the pure overloads.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web.Pages;

public readonly record struct EstadoPanel(bool Abierto, bool CerrarEnMovil);

public static class PanelFiltros
{
    /// <summary>
    /// An error opens the panel and keeps it open on mobile. Otherwise, any active filter, or
    /// filters not hidden, opens it but marks it to close on mobile. Example: ocultos true, activos
    /// 0 and no error gives a closed panel.
    /// </summary>
    public static EstadoPanel Estado(bool ocultos, bool conError, int activos)
    {
        if (conError) return new(true, false);
        if (activos > 0 || !ocultos) return new(true, true);
        return new(false, false);
    }

    public static EstadoPanel Estado(HttpContext contexto, FiltrosResumenModel modelo)
        => Estado(FiltrosActuales.Ocultos(contexto), modelo.ConError, modelo.Activos);

    public static string Clase(EstadoPanel estado)
    {
        if (!estado.Abierto) return "collapse";
        return estado.CerrarEnMovil ? "collapse show dx-cerrar-movil" : "collapse show";
    }

    public static string Clase(HttpContext contexto, FiltrosResumenModel modelo)
        => Clase(Estado(contexto, modelo));

    public static HtmlString ConErrorAtributo(bool conError)
        => conError ? new HtmlString("data-dx-con-error") : HtmlString.Empty;
}
