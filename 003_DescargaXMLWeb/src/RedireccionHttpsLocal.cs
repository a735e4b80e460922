using DescargaXML.Core.Certificados;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Web;

// Lleva a HTTPS las peticiones en claro que no salen de la red local, siempre que la
// configuración tenga HTTPS activo y un dominio guardado. Lo que ya es HTTPS o viene de
// la red local pasa sin tocar la caché ni la base de datos.
public sealed class RedireccionHttpsLocal
{
    // Lo que tarda en verse un cambio hecho desde la interfaz.
    internal static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);

    /// <summary>
    /// One cache entry holds the destination for every request; it expires after Vigencia, so a
    /// change made in the interface takes at most a minute to apply here.
    /// </summary>
    internal const string ClaveCache = "ConfiguracionHttps:Redireccion";

    private readonly RequestDelegate _siguiente;
    private readonly IMemoryCache _cache;
    private readonly IServiceScopeFactory _alcances;
    private readonly ILogger<RedireccionHttpsLocal> _logger;

    public RedireccionHttpsLocal(
        RequestDelegate siguiente,
        IMemoryCache cache,
        IServiceScopeFactory alcances,
        ILogger<RedireccionHttpsLocal> logger)
    {
        _siguiente = siguiente;
        _cache = cache;
        _alcances   = alcances;
        _logger   = logger;
    }

    public async Task InvokeAsync(HttpContext contexto)
    {
        // Atajo sin caché ni base de datos: lo que ya es HTTPS o viene de la red local no
        // se redirige.
        if (contexto.Request.IsHttps || RedLocal.Es(contexto.Connection.RemoteIpAddress))
        {
            await _siguiente(contexto);
            return;
        }

        // Desde aquí se consulta la configuración, así que el destino sigue los cambios
        // hechos desde la interfaz.
        Destino? destino = await LeerAsync();
        string? adonde = UrlHttps(
            destino,
            contexto.Request.PathBase,
            contexto.Request.Path,
            contexto.Request.QueryString.Value);

        if (adonde is not null)
        {
            // A temporary redirect is a 302, which browsers do not keep, so clients that already
            // followed it pick up a new domain or port after the setting changes.
            contexto.Response.Redirect(adonde, permanent: false);
            return;
        }

        await _siguiente(contexto);
    }

    // Null cuando no hay destino al que llevarla: HTTPS desactivado en la configuración o
    // sin dominio guardado todavía.
    public static string? UrlHttps(Destino? configuracion, string pathBase, string path, string? query)
    {
        if (configuracion is not { Activo: true } || string.IsNullOrWhiteSpace(configuracion.Dominio))
        {
            return null;
        }

        // Port 443 is the HTTPS default and is left out of the URL; port 8443, for example, adds
        // ":8443" right after the domain.
        string puerto = configuracion.Puerto == ReglasCertificadoHttps.PuertoHttpsEstandar ? "" : $":{configuracion.Puerto}";
        // The path base, path and query are appended as received; the query is empty or starts
        // with "?", so no separator is added.
        return $"https://{configuracion.Dominio}{puerto}{pathBase}{path}{query}";
    }

    private async Task<Destino?> LeerAsync()
    {
        // A hit skips both the scope and the database until the entry expires.
        if (_cache.TryGetValue(ClaveCache, out Destino? cacheada))
        {
            return cacheada;
        }

        try
        {
            using IServiceScope alcance = _alcances.CreateScope();
            var configuraciones = alcance.ServiceProvider.GetRequiredService<ServicioCertificadoHttps>();
            // Not tied to the request, because the result is shared through the cache and should
            // not be cancelled by one client disconnecting.
            var https = await configuraciones.LeerAsync(CancellationToken.None);
            var destino = new Destino(https.Activo, https.Dominio, https.Puerto);
            _cache.Set(ClaveCache, destino, Vigencia);
            return destino;
        }
        // Si la consulta falla, no tumbar el sitio: se deja pasar la petición como HTTP y se
        // vuelve a consultar en la siguiente petición, porque el fallo no se guarda en caché.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "No se pudo leer la configuración HTTPS; la petición sigue por HTTP.");
            return null;
        }
    }

    public sealed record Destino(bool Activo, string Dominio, int Puerto);
}
