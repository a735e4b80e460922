/*
 * Maps the old AI-connection path, with case and trailing slashes ignored, to the new one and
 * keeps the query: "/configuracion/conexionclaude/?x=1" becomes "/Configuracion/ConexionIa?x=1".
 * Null means no redirect.
 */
namespace DescargaXML.Web;

public static class RedireccionConexionIa
{
    const string Viejo = "/Configuracion/ConexionClaude";
    const string Nuevo = "/Configuracion/ConexionIa";

    public static string? Destino(PathString ruta, QueryString consulta)
    {
        var limpia = (ruta.Value ?? "").TrimEnd('/');
        if (!string.Equals(limpia, Viejo, StringComparison.OrdinalIgnoreCase)) return null;
        return Nuevo + consulta.Value;
    }
}
