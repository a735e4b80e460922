using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web.Mcp;

/// <summary>Prepara el entorno de cada llamada a <c>/mcp</c> y a las rutas de autorización OAuth:
/// la dirección pública del conector y las claves de firma.</summary>
public sealed class MiddlewareEstadoMcp
{
    private readonly RequestDelegate _siguiente;
    private readonly EstadoDireccionMcp _estado;
    private readonly ProveedorLlavesOAuthMcp _llaves;
    private readonly ILogger<MiddlewareEstadoMcp> _log;

    public MiddlewareEstadoMcp(RequestDelegate siguiente, EstadoDireccionMcp estado, ProveedorLlavesOAuthMcp llaves, ILogger<MiddlewareEstadoMcp> log)
    {
        _siguiente = siguiente;
        _estado = estado;
        _llaves = llaves;
        _log = log;
    }

    /// <summary>
    /// Antes de las rutas del conector: aplica la dirección pública y el encendido guardados y carga
    /// las claves de firma, para que OpenIddict y la autenticación del MCP trabajen con lo vigente.
    /// </summary>
    public async Task InvokeAsync(HttpContext contexto)
    {
        if (NecesitaEstado(contexto.Request.Path))
        {
            try
            {
                var configuracion = await contexto.RequestServices.GetRequiredService<ServicioConfiguracionMcp>()
                    .LeerAsync(contexto.RequestAborted);
                _estado.Aplicar(new DireccionMcp(configuracion.Encendido, configuracion.UrlPublica));
                await _llaves.AsegurarAsync(contexto.RequestAborted);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Sin poder leer, la petición sigue con la dirección que ya estaba aplicada.
                _log.LogError(ex, "No se pudo preparar el estado del conector MCP.");
            }
        }

        await _siguiente(contexto);
    }

    /// <summary>Si la ruta es parte del conector MCP: <c>/mcp</c>, la autorización OAuth o los metadatos.</summary>
    public static bool EsRutaMcp(PathString ruta) =>
        ruta.StartsWithSegments("/mcp")
        || ruta.StartsWithSegments("/.well-known")
        || ruta.StartsWithSegments("/connect");

    /// <summary>Si la ruta es de la fachada OpenIddict: los <c>/connect/*</c> y los metadatos que anuncian sus
    /// puntos.</summary>
    public static bool EsRutaOAuth(PathString ruta) =>
        ruta.StartsWithSegments("/connect")
        || ruta.StartsWithSegments("/.well-known/oauth-authorization-server")
        || ruta.StartsWithSegments("/.well-known/openid-configuration")
        || ruta.StartsWithSegments("/.well-known/oauth-protected-resource");

    /// <summary>
    /// State is prepared only for /mcp and the OAuth routes. Other /.well-known paths count as MCP
    /// in EsRutaMcp but are left out here. StartsWithSegments matches whole segments, so "/mcpx" is
    /// excluded.
    /// </summary>
    private static bool NecesitaEstado(PathString ruta) => ruta.StartsWithSegments("/mcp") || EsRutaOAuth(ruta);
}
