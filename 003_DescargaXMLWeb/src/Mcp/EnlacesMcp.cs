namespace DescargaXML.Web.Mcp;

using Microsoft.AspNetCore.Http;

/// <summary>
/// Arma direcciones absolutas para los enlaces que el servidor entrega a los clientes de
/// inteligencia artificial.
///
/// Prefiere la URL pública configurada; solo si no hay se toma la de la petición.
/// </summary>
public sealed class EnlacesMcp(EstadoDireccionMcp estado, IHttpContextAccessor http)
{
    public string Absoluto(string ruta)
    {
        var publica = estado.Actual.UrlPublica;
        if (!string.IsNullOrEmpty(publica))
        {
            return publica + ruta;
        }

        var request = http.HttpContext?.Request;
        return request is null ? ruta : $"{request.Scheme}://{request.Host.Value}{ruta}";
    }
}
