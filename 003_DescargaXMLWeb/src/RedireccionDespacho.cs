namespace DescargaXML.Web;

/// <summary>
/// Maps /Pendientes and its subpaths to /Despacho, keeping the rest and the query; null means no
/// redirect.
/// </summary>
public static class RedireccionDespacho
{
    const string Viejo = "/Pendientes";

    public static string? Destino(PathString ruta, QueryString consulta)
    {
        var valor = ruta.Value ?? "";
        if (!valor.StartsWith(Viejo, StringComparison.OrdinalIgnoreCase)) return null;

        var resto = valor[Viejo.Length..];
        // "/PendientesX" is rejected, while "/pendientes/5?a=1" gives "/Despacho/5?a=1" with the
        // remainder copied unchanged.
        if (resto.Length > 0 && resto[0] != '/') return null;

        return "/Despacho" + resto + consulta.Value;
    }
}
