/*
 * Middleware that answers 404 to /hangfire and its subpaths when the remote address is not local
 * by RedLocal.Es, ending the pipeline there.
 */
namespace DescargaXML.Web;

public sealed class FiltroHangfireRedLocal
{
    private RequestDelegate _siguiente;

    public FiltroHangfireRedLocal(RequestDelegate siguiente) => _siguiente = siguiente;

    public Task InvokeAsync(HttpContext contexto)
    {
        var ruta = contexto.Request.Path;
        if (ruta.StartsWithSegments("/hangfire") && !RedLocal.Es(contexto.Connection.RemoteIpAddress))
        {
            contexto.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        }
        return _siguiente.Invoke(contexto);
    }
}
