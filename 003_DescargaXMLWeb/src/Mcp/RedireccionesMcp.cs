using System.Text.RegularExpressions;

using OpenIddict.Abstractions;
using OpenIddict.Core;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Validación de las direcciones de retorno del chat aceptadas por el Portal.
/// </summary>
/// <remarks>
/// El Portal no conoce por adelantado qué puerto de loopback usará el cliente del chat. Por eso
/// importan tres reglas:
/// <list type="bullet">
///   <item><description>Solo direcciones de loopback — <c>localhost</c> o <c>127.0.0.1</c> —, con
///   esquema <c>http</c>, sin datos de usuario ni fragmento.</description></item>
///   <item><description>Un cliente registrado con direcciones no-loopback no gana trato de
///   loopback: solo cuentan sus direcciones registradas de loopback.</description></item>
///   <item><description>El nombre de host del registro y el de la dirección ofrecida deben
///   coincidir al pie de la letra, igual que la ruta y la consulta; solo el puerto puede
///   variar (RFC 8252 §7.3).</description></item>
/// </list>
/// El resto de direcciones y clientes quedan con la validación habitual de OpenIddict.
/// </remarks>
public static class RedireccionesMcp {
    /// <summary>
    /// Si <paramref name="uri"/> es una redirección de loopback aceptable para el chat.
    /// </summary>
    public static bool EsLoopback(string uri) {
        // These checks reject input before parsing. Uri treats a backslash as a path separator, so
        // the checked path could differ from the string the client sent.
        if (string.IsNullOrWhiteSpace(uri) || uri.Length > 2048 || uri.Contains('\\')) {
            return false;
        }

        // IsWellFormedOriginalString rejects strings that Uri would need to escape or rewrite.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var absoluta) || !absoluta.IsWellFormedOriginalString()) {
            return false;
        }

        // Only plain http on these two hosts passes. The port is not checked here, and [::1] does
        // not count as loopback.
        return absoluta.Scheme == Uri.UriSchemeHttp
            && absoluta.Host is "localhost" or "127.0.0.1"
            && absoluta.UserInfo.Length == 0
            && absoluta.Fragment.Length == 0;
    }

    /// <summary>
    /// Origen de una redirección — <c>https://127.0.0.1:61905</c> — o <c>null</c> si no es válida.
    /// Para la directiva <c>frame-ancestors</c> y el <c>Referrer-Policy: origin</c>.
    /// </summary>
    public static string? Origen(string? uri) {
        return Uri.TryCreate(uri, UriKind.Absolute, out var absoluta)
            && Regex.IsMatch(absoluta.GetLeftPart(UriPartial.Authority), @"^https?://[A-Za-z0-9.\-]+(:\d{1,5})?$")
                ? absoluta.GetLeftPart(UriPartial.Authority)
                : null;
    }
}

/// <summary>
/// Administrador de aplicaciones de OpenIddict que, además de la validación habitual, acepta una
/// dirección de retorno de loopback en cualquier puerto cuando coincide con una dirección de
/// loopback registrada por el cliente.
/// </summary>
/// <remarks>
/// Solo se amplía la regla cuando la validación de OpenIddict rechaza la dirección, la dirección
/// pedida es loopback y el cliente tiene registrada una dirección de loopback con el mismo host,
/// la misma ruta y la misma consulta. En cualquier otro caso decide OpenIddict, de modo que un
/// <c>redirect_uri</c> arbitrario sigue siendo rechazado.
/// </remarks>
public sealed class AdministradorAplicacionesLoopback<TApplication>
    : OpenIddictApplicationManager<TApplication>
    where TApplication : class {
    public AdministradorAplicacionesLoopback(
        IOpenIddictApplicationCache<TApplication> cache,
        Microsoft.Extensions.Logging.ILogger<OpenIddictApplicationManager<TApplication>> logger,
        Microsoft.Extensions.Options.IOptionsMonitor<OpenIddictCoreOptions> opciones,
        IOpenIddictApplicationStore<TApplication> almacen)
        : base(cache, logger, opciones, almacen) {
    }

    /// <inheritdoc />
    public override async ValueTask<bool> ValidateRedirectUriAsync(
        TApplication application,
        string uri,
        CancellationToken cancellationToken = default) {
        // Lo que acepta OpenIddict se acepta tal cual; el resto solo pasa si es loopback y
        // coincide en host y ruta con una dirección registrada, sin mirar el puerto (RFC 8252 §7.3).
        if (await base.ValidateRedirectUriAsync(application, uri, cancellationToken)) {
            // Anything OpenIddict already accepts, including non-loopback addresses, keeps its
            // usual result.
            return true;
        }

        if (!RedireccionesMcp.EsLoopback(uri)) {
            return false;
        }

        // EsLoopback already parsed this string as absolute, so the constructor gets input it
        // accepted.
        var pedida = new Uri(uri);

        // A client with no registered addresses, or none on loopback, ends in false.
        foreach (var registrada in await GetRedirectUrisAsync(application, cancellationToken)) {
            // Solo cuentan las direcciones registradas de loopback; se comparan host, ruta y
            // consulta, nunca el puerto.
            if (RedireccionesMcp.EsLoopback(registrada)) {
                var loopback = new Uri(registrada);

                if (loopback.Host == pedida.Host && loopback.AbsolutePath == pedida.AbsolutePath
                    && loopback.Query == pedida.Query) {
                    return true;
                }
            }
        }

        return false;
    }
}
