/*
 * Lets HTTP clients run without a network. Each request is recorded in arrival order with its
 * method, path and query, Authorization header and body text, and the test's function builds the
 * response.
 */
using System.Net;

namespace DescargaXML.Tests;

/// <summary>HTTP handler a test supplies: records each request and answers with the test's response.</summary>
public sealed class ManejadorPrueba(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
{
    public List<(HttpMethod Metodo, string Ruta, string? Autorizacion, string Cuerpo)> Recibidas { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage solicitud, CancellationToken ct)
    {
        // A request without content is recorded with an empty body.
        var cuerpo = solicitud.Content is null ? "" : await solicitud.Content.ReadAsStringAsync(ct);
        Recibidas.Add((solicitud.Method, solicitud.RequestUri!.PathAndQuery, solicitud.Headers.Authorization?.ToString(), cuerpo));
        return responder(solicitud);
    }

    public static HttpResponseMessage Json(HttpStatusCode estado, string json) =>
        new(estado) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>
    /// The base address only resolves relative paths. This handler answers every request itself, so
    /// nothing is ever sent there.
    /// </summary>
    public HttpClient Cliente() => new(this) { BaseAddress = new Uri("http://127.0.0.1:9/") };
}
