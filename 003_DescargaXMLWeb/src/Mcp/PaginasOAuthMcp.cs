/*
 * Builds the server-rendered HTML pages of the OAuth flow: plain messages and the consent form.
 * Every piece of text inserted into the markup passes through one HTML encoder. Both entry points
 * end in Pagina, which wraps the body in a shared layout and sets the response headers. Only the
 * consent page sends a Content-Security-Policy, which Csp builds from the redirect origin.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web.Mcp;

internal static class PaginasOAuthMcp
{
    internal const string AvisoLigaAjena =
        "Autoriza solo si acabas de iniciar tú esta conexión desde tu IA. Si llegaste por una liga" +
        " que te mandaron, pulsa Cancelar.";

    /// <summary>
    /// Basic Latin, Latin-1 Supplement and Latin Extended-A pass through unescaped, so accented
    /// Spanish text renders as written, while characters that are significant in HTML are still
    /// encoded.
    /// </summary>
    private static readonly HtmlEncoder Codificador = HtmlEncoder.Create(
        UnicodeRanges.BasicLatin, UnicodeRanges.Latin1Supplement, UnicodeRanges.LatinExtendedA);

    public static string Csp(string? origenRedireccion) =>
        "frame-ancestors 'none'; object-src 'none'; base-uri 'self'; form-action 'self'"
        + (origenRedireccion == null ? "" : " " + origenRedireccion)
        + (origenRedireccion?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true
            ? " https:" : "");

    public static IResult Mensaje(HttpContext ctx, int estado, string titulo, string mensaje) =>
        Pagina(ctx, estado, titulo, $"<p class=\"mb-0\">{Codificador.Encode(mensaje)}</p>", null);

    public static IResult Consentimiento(HttpContext ctx, Plataforma plataforma, string clienteDeclarado,
        string destino, string? origenRedireccion, string usuario,
        IEnumerable<KeyValuePair<string, string>> campos, string campoAntiforgery,
        string tokenAntiforgery)
    {
        var ocultos = new StringBuilder();
        // Each caller field is echoed as a hidden input so the post carries it back; both the name
        // and the value are encoded.
        foreach (var (nombre, valor) in campos)
            ocultos.Append($"<input type=\"hidden\" name=\"{Codificador.Encode(nombre)}\"" +
                $" value=\"{Codificador.Encode(valor)}\" />");
        // The antiforgery token goes last, after all caller fields.
        ocultos.Append($"<input type=\"hidden\" name=\"{Codificador.Encode(campoAntiforgery)}\"" +
            $" value=\"{Codificador.Encode(tokenAntiforgery)}\" />");

        // Lo que el visitante declara como cliente no vale para atribuir nada.
        var cliente = plataforma == Plataforma.Local;
        // The local platform gets generic wording; any other platform uses its display name. The
        // client's declared name never feeds these texts.
        var plataformaNombre = cliente ? "cliente local" : TextosPlataforma.Nombre(plataforma);
        var quien = cliente ? "un cliente local" : plataformaNombre;
        var quienConoce = cliente ? "El cliente local" : plataformaNombre;
        var cuerpo =
            $"<p>Plataforma: <strong>{Codificador.Encode(plataformaNombre)}</strong>." +
            $" El cliente declara llamarse <strong>{Codificador.Encode(clienteDeclarado)}</strong> y quiere" +
            $" conectarse a Control Agent como <strong>{Codificador.Encode(usuario)}</strong>.</p>\r\n" +
            $"<p>Si autorizas, volverás a <code>{Codificador.Encode(destino)}</code>." +
            $" {Codificador.Encode(quienConoce)} podrá consultar los datos a los que tú tienes acceso" +
            " en Control Agent.</p>\r\n" +
            $"<div class=\"alert alert-warning\" role=\"note\">{Codificador.Encode(AvisoLigaAjena)}</div>\r\n" +
            $"<form method=\"post\" class=\"d-flex gap-2\">\r\n" +
            $"  {ocultos}\r\n" +
            "  <button type=\"submit\" name=\"accept\" value=\"1\" class=\"btn btn-primary\">Autorizar</button>\r\n" +
            "  <button type=\"submit\" name=\"deny\" value=\"1\" class=\"btn btn-outline-secondary\">Cancelar</button>\r\n" +
            "</form>";
        // The title names the platform or the local client, never the declared client name.
        return Pagina(ctx, 200, "Autorizar conexión con " + quien, cuerpo, Csp(origenRedireccion));
    }

    /// <summary>
    /// Asset links are prefixed with the request's PathBase so they resolve under a sub-path; an
    /// empty base gives root-relative links.
    /// </summary>
    private static IResult Pagina(HttpContext ctx, int estado, string titulo, string cuerpo, string? csp)
    {
        var baseRuta = ctx.Request.PathBase.Value ?? "";
        var html =
            "<!doctype html>\r\n" +
            "<html lang=\"es\">\r\n" +
            "<head>\r\n" +
            "  <meta charset=\"utf-8\" />\r\n" +
            "  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\r\n" +
            $"  <title>{Codificador.Encode(titulo)} - Control Agent</title>\r\n" +
            $"  <link rel=\"stylesheet\" href=\"{baseRuta}/lib/bootstrap/dist/css/bootstrap.min.css\" />\r\n" +
            $"  <link rel=\"stylesheet\" href=\"{baseRuta}/css/site.css\" />\r\n" +
            "</head>\r\n" +
            "<body>\r\n" +
            "  <div class=\"dx-login\">\r\n" +
            "    <div class=\"dx-card\">\r\n" +
            $"      <img class=\"dx-login-logo\" src=\"{baseRuta}/img/marca/control-agent-lockup-descriptor.svg\" width=\"300\" height=\"84.3\"\r\n" +
            "           alt=\"PELTERIO Control Agent. Control fiscal para despachos y empresas.\" />\r\n" +
            $"      <h1 class=\"h4 text-center mb-3\">{Codificador.Encode(titulo)}</h1>\r\n" +
            $"      {cuerpo}\r\n" +
            "    </div>\r\n" +
            "  </div>\r\n" +
            "</body>\r\n" +
            "</html>";
        // no-store keeps the page, including hidden fields and the antiforgery token, out of
        // caches. DENY blocks framing through the older header as well as frame-ancestors.
        ctx.Response.Headers.CacheControl = "no-store";
        ctx.Response.Headers.XFrameOptions = "DENY";
        if (csp is not null)
            ctx.Response.Headers.ContentSecurityPolicy = csp;
        // The status comes from the caller; consent pages always pass 200.
        return Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, estado);
    }
}
