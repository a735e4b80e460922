/*
 * Middleware that adds a fixed set of security headers to every response. AplicarA is static and
 * public so the same headers can be applied to a header collection outside this pipeline.
 */
namespace DescargaXML.Web;

public sealed class EncabezadosSeguridad
{
    private RequestDelegate _siguiente;

    public static readonly IReadOnlyDictionary<string, string> Valores = new Dictionary<string, string>
    {
        ["X-Content-Type-Options"] = "nosniff",
        ["X-Frame-Options"] = "DENY",
        ["Referrer-Policy"] = "same-origin",
        ["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()",
        ["Content-Security-Policy"] = "frame-ancestors 'none'; object-src 'none'; base-uri 'self'; form-action 'self'"
    };

    public EncabezadosSeguridad(RequestDelegate siguiente) => _siguiente = siguiente;

    public Task InvokeAsync(HttpContext contexto)
    {
        // The callback runs just before headers are sent. It is registered before calling the next
        // middleware because headers become read-only once the response has started.
        contexto.Response.OnStarting(() =>
        {
            AplicarA(contexto.Response.Headers);
            return Task.CompletedTask;
        });
        return _siguiente.Invoke(contexto);
    }

    public static void AplicarA(IHeaderDictionary encabezados)
    {
        // A header already set by the endpoint is kept, so a page can supply its own value.
        foreach (var (nombre, valor) in Valores)
            if (!encabezados.ContainsKey(nombre)) encabezados[nombre] = valor;
    }
}
