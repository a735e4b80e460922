namespace DescargaXML.Core.Efos;

public sealed class DescargaListaEfosHttp : IDescargaListaEfos
{
    private readonly HttpClient _http;

    public DescargaListaEfosHttp(HttpClient http) => _http = http;

    /// <remarks>
    /// Si la falla es de conexión la excepción es <see cref="HttpRequestException"/>;
    /// si se agotó el tiempo, <see cref="TaskCanceledException"/>. Las dos son errores normales del servicio, y el que consulta sabe
    /// qué hacer con ellos, así que no los traducimos aquí.
    /// </remarks>
    public async Task<byte[]> DescargarAsync(string url, CancellationToken ct)
    {
        using var r = await _http.GetAsync(url, ct);
        // A non-success status throws HttpRequestException here, so the caller records it as a
        // failed download instead of reading an error page as the list.
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsByteArrayAsync(ct);
    }
}
