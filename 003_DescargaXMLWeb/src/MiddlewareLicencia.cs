using DescargaXML.Core.Licencias;
using DescargaXML.Web.Mcp;
using DescargaXML.Web.Pages;

namespace DescargaXML.Web;

/// <summary>
/// Middleware that reads the license state on each request. While the license is blocked, it
/// redirects every path Permitida rejects: administrators go to /Licencia and everyone else to
/// /LicenciaBloqueada. If the state cannot be read, the request is let through.
/// </summary>
public sealed class MiddlewareLicencia
{
    static readonly string[] SiemprePermitidas = ["/Login", "/Logout", "/Error", "/LicenciaBloqueada"];

    private RequestDelegate _siguiente;
    private ILogger<MiddlewareLicencia> _log;

    public MiddlewareLicencia(RequestDelegate siguiente, ILogger<MiddlewareLicencia> log)
    {
        _siguiente = siguiente;
        _log = log;
    }

    public async Task InvokeAsync(HttpContext contexto, IEstadoLicencia licencia)
    {
        EstadoLicenciaActual estado;
        try
        {
            // Cancellation from an aborted request is excluded from the catch and propagates.
            estado = await licencia.ObtenerEstadoAsync(contexto.RequestAborted);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Si no se puede evaluar la licencia el acceso se abre.
            _log.LogWarning(ex, "No se pudo evaluar la licencia.");
            await _siguiente.Invoke(contexto);
            return;
        }

        if (!estado.Bloqueada || Permitida(contexto))
        {
            await _siguiente.Invoke(contexto);
            return;
        }

        // Both targets pass Permitida for the user sent there, so the redirect cannot loop.
        contexto.Response.Redirect(RolActual.EsAdministrador(contexto) ? "/Licencia" : "/LicenciaBloqueada");
    }

    internal static bool Permitida(HttpContext contexto)
    {
        var ruta = contexto.Request.Path;
        if (MiddlewareEstadoMcp.EsRutaMcp(ruta)) return true;
        // Segment matching lets /Login/x through but not /LoginX.
        if (SiemprePermitidas.Any(p => ruta.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase))) return true;

        if (ruta.Equals("/Licencia/Contrato", StringComparison.OrdinalIgnoreCase)) return true;

        // Only the exact /Licencia path is allowed, and only for administrators; its other
        // subpaths except Contrato stay blocked.
        return ruta.Equals("/Licencia", StringComparison.OrdinalIgnoreCase) && RolActual.EsAdministrador(contexto);
    }
}
