using System.Text.Json;
using System.Text.RegularExpressions;
using DescargaXML.Core.Mcp;
using Microsoft.Extensions.Caching.Memory;
using OpenIddict.Abstractions;

namespace DescargaXML.Web.Mcp;

public static class PlataformasMcp
{
    /// <summary>
    /// The store property and the token claim use the same string.
    /// </summary>
    public const string PropiedadPlataforma = "plataforma";

    /// <summary>Vida del dato de plataforma del cliente en caché.</summary>
    public static readonly TimeSpan VidaCachePlataforma = TimeSpan.FromMinutes(1);

    /// <summary>Claim del token con la plataforma del cliente.</summary>
    public const string ClaimPlataforma = "plataforma";

    // Tope holgado: ninguna redirección oficial se acerca y acota el trabajo del analizador.
    private const int LongitudMaxima = 2048;
    /// <summary>
    /// Only the default https port is accepted. An explicit non-default port makes the URI
    /// unrecognised.
    /// </summary>
    private const int PuertoHttps = 443;
    private const string HostChatGpt = "chatgpt.com";
    private const string RutaChatGptEstable = "/connector_platform_oauth_redirect";

    private static readonly string[] RedireccionesClaude =
    [
        "https://claude.ai/api/mcp/auth_callback",
        "https://claude.com/api/mcp/auth_callback",
    ];
    /// <summary>
    /// \A and \z anchor the match to the whole path; \z does not allow a trailing newline. The id
    /// is 1 to 128 characters.
    /// </summary>
    private static readonly Regex RutaChatGptConId =
        new(@"\A/connector/oauth/[A-Za-z0-9_-]{1,128}\z", RegexOptions.CultureInvariant);
    private static readonly string[] HostsGemini =
    [
        "oauth-redirect.googleusercontent.com",
        "oauth-redirect-sandbox.googleusercontent.com",
        "oauth-redirect-test.googleusercontent.com",
    ];
    private static readonly Regex RutaGemini =
        new(@"\A/(r|a)/user_bound_custom-mcp-[A-Za-z0-9_-]{1,128}\z", RegexOptions.CultureInvariant);

    /// <summary>Clasifica una redirección por su patrón, nunca por lo que el cliente diga de sí
    /// mismo. La URI debe ser canónica (la forma ya decodificada, sin % ni segmentos ni hosts que
    /// el cliente ligero trata distinto que el servidor), usar https sin usuario ni consulta en el
    /// puerto por defecto; las loopback, sin excepciones, las comparte Codex.</summary>
    public static Plataforma? Clasificar(string uri)
    {
        // A backslash is rejected because some parsers treat it as a slash.
        if (string.IsNullOrWhiteSpace(uri) || uri.Length > LongitudMaxima || uri.Contains('\\'))
            return null;
        // Claude redirects must match exactly, including case.
        if (Array.IndexOf(RedireccionesClaude, uri) >= 0)
            return Plataforma.Claude;
        // Loopback URIs are checked before parsing. Any loopback redirect counts as a local
        // client.
        if (RedireccionesMcp.EsLoopback(uri))
            return Plataforma.Local;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !u.IsWellFormedOriginalString())
            return null;
        // Query and fragment are looked for in the raw string, so a '?' or '#' anywhere makes the
        // URI unrecognised.
        if (u.Scheme != Uri.UriSchemeHttps || u.Port != PuertoHttps || u.UserInfo.Length > 0
            || uri.Contains('?') || uri.Contains('#'))
            return null;
        var path = u.AbsolutePath;
        // EsCanonica requires the raw string to equal AbsoluteUri, ignoring case. Percent-escapes
        // or dot segments change AbsoluteUri, so such URIs fail.
        if (u.Host.Equals(HostChatGpt, StringComparison.OrdinalIgnoreCase)
            && (path == RutaChatGptEstable || RutaChatGptConId.IsMatch(path))
            && EsCanonica(uri, u))
            return Plataforma.ChatGPT;
        if (Array.Exists(HostsGemini, h => h.Equals(u.Host, StringComparison.OrdinalIgnoreCase))
            && RutaGemini.IsMatch(path) && EsCanonica(uri, u))
            return Plataforma.Gemini;
        return null;
    }

    /// <summary>Que la uri no pueda decir una cosa al servidor y otra a quien la abra.</summary>
    private static bool EsCanonica(string uri, Uri u) => string.Equals(uri, u.AbsoluteUri, StringComparison.OrdinalIgnoreCase);

    /// <summary>Plataforma común a todas las redirecciones de un cliente; si alguna no se reconoce
    /// o apuntan a plataformas distintas, no hay plataforma.</summary>
    public static Plataforma? DeRedirecciones(IEnumerable<string> redirecciones)
    {
        // An empty list yields null.
        Plataforma? plataforma = null;
        foreach (var redireccion in redirecciones)
        {
            var p = Clasificar(redireccion);
            // Null is returned as soon as one redirect is unknown or names a different platform
            // than an earlier one.
            if (p is null || plataforma is not null && plataforma != p)
                return null;
            plataforma = p;
        }
        return plataforma;
    }

    /// <summary>Plataforma autorizada de un cliente: el dato persistido pesa por encima de las
    /// redirecciones.</summary>
    public static async ValueTask<Plataforma?> DeClienteAsync(IOpenIddictApplicationManager apps,
        object cliente, CancellationToken ct = default)
    {
        var props = await apps.GetPropertiesAsync(cliente, ct);
        // The persisted value must be a JSON string naming a defined member. IsDefined rejects
        // numeric strings that parse to undefined values.
        if (props.TryGetValue(PropiedadPlataforma, out var valor) && valor.ValueKind == JsonValueKind.String
            && Enum.TryParse(valor.GetString(), out Plataforma persistida) && Enum.IsDefined(persistida))
            return persistida;
        var redirecciones = await apps.GetRedirectUrisAsync(cliente, ct);
        return DeRedirecciones(redirecciones);
    }

    /// <summary>Mensaje cuando el administrador ha apagado la plataforma.</summary>
    public static string MotivoApagada(Plataforma plataforma) =>
        "Tu administrador no ha permitido la conexión con " + TextosPlataforma.Nombre(plataforma) + ".";

    /// <summary>Plataforma del cliente en una llamada: la del token cuando la trae (sin consulta
    /// al store) y, si no, la del cliente en el store, que se guarda un rato en caché. Devuelve
    /// null si el token no nombra un cliente del store o si su plataforma no se reconoce.</summary>
    public static async Task<Plataforma?> DeLlamadaAsync(System.Security.Claims.ClaimsPrincipal usuario,
        IOpenIddictApplicationManager apps, IMemoryCache cache, CancellationToken ct)
    {
        // A claim holding an undefined value is ignored, and the lookup falls through to the
        // client id.
        if (Enum.TryParse(usuario.FindFirst(ClaimPlataforma)?.Value, out Plataforma persistida) && Enum.IsDefined(persistida))
            return persistida;
        var clientId = usuario.FindFirst(OpenIddictConstants.Claims.ClientId)?.Value;
        if (string.IsNullOrEmpty(clientId))
            return null;
        var clave = "mcp:plataforma-cliente:" + clientId;
        // Only non-null results are cached. Unknown clients hit the store on every call, and a
        // changed platform can take up to VidaCachePlataforma to show.
        if (cache.TryGetValue(clave, out Plataforma vigente))
            return vigente;
        var cliente = await apps.FindByClientIdAsync(clientId, ct);
        if (cliente is null)
            return null;
        var plataforma = await DeClienteAsync(apps, cliente, ct);
        if (plataforma is { } p)
            cache.Set(clave, p, VidaCachePlataforma);
        return plataforma;
    }
}
