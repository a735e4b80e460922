using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Http;

/// <summary>
/// Cliente HTTP del servidor de actualizaciones: las llamadas v1 bajo api/v1 con
/// la credencial del canal en el encabezado Authorization.
/// Cada llamada devuelve el resultado del servidor; los fallos de conexión no lanzan — vuelven en el resultado.
/// </summary>
public sealed class ClienteActualizaciones
{
    private static readonly JsonSerializerOptions Opciones = SerializacionActualizaciones.Opciones;
    private const string RespuestaIlegible = "Respuesta ilegible del servidor de actualizaciones.";

    private readonly HttpClient _http;

    /// <summary>
    /// The routes built by Crear are relative, so the HttpClient needs a BaseAddress. Its lifetime
    /// stays with the caller.
    /// </summary>
    public ClienteActualizaciones(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Consulta versiones respecto de <paramref name="instalada"/>.</summary>
    public Task<ResultadoServidor<RespuestaConsulta>> ConsultarAsync(
        string credencial, VersionProducto instalada, CancellationToken ct = default)
    {
        var mensaje = Crear(HttpMethod.Get, $"api/v1/actualizaciones?instalada={instalada}", credencial);
        return EnviarJsonAsync<RespuestaConsulta>(mensaje, ct);
    }

    /// <summary>Manifiesto firmado de <paramref name="version"/>.</summary>
    public Task<ResultadoServidor<SobreManifiesto>> ObtenerManifiestoAsync(
        string credencial, string version, CancellationToken ct = default)
    {
        var mensaje = Crear(HttpMethod.Get, RutasApi.Manifiesto(version), credencial);
        return EnviarJsonAsync<SobreManifiesto>(mensaje, ct);
    }

    /// <summary>
    /// Baja un archivo por su SHA-256 y lo escribe en <paramref name="destino"/>; el cliente lo
    /// completa y valida el SHA-256 recibido contra el esperado.
    /// </summary>
    /// <param name="credencial">Token del canal.</param>
    /// <param name="sha256">SHA-256 esperado en minúsculas (controla la ruta).</param>
    /// <param name="destino">Stream ya posicionado donde escribir.</param>
    /// <param name="ct">Cancelación (<see cref="CancellationToken.None"/> por defecto).</param>
    public async Task<ResultadoServidor<ArchivoDescargado>> DescargarArchivoAsync(
        string credencial, string sha256, Stream destino, CancellationToken ct = default)
    {
        using var mensaje = Crear(HttpMethod.Get, RutasApi.Archivo(sha256), credencial);
        // ResponseHeadersRead lets the body stream into destino instead of buffering a whole file
        // in memory.
        var (respuesta, fault) = await EnviarAsync(mensaje, HttpCompletionOption.ResponseHeadersRead, ct);
        // EnviarAsync always returns a message whenever it returns no response.
        if (respuesta is null)
            return new ResultadoServidor<ArchivoDescargado>(null, null, fault!);

        using (respuesta)
        {
            // This is read before the status check so every result, failures included, carries the
            // server's Date.
            var fecha = respuesta.Headers.Date;
            if (!respuesta.IsSuccessStatusCode)
                return await ErrorDeRespuestaAsync<ArchivoDescargado>(respuesta, ct);

            // Hashing the same buffers that are written avoids reading destino back to verify it.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long bytes = 0;
            try
            {
                await using var flujo = await respuesta.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[81_920];
                int leidos;
                // Bytes reach destino before the hash is known. After a mismatch or an
                // interruption it already holds them, so its content is usable only when the
                // result carries ArchivoDescargado.
                while ((leidos = await flujo.ReadAsync(buffer, ct)) > 0)
                {
                    hash.AppendData(buffer, 0, leidos);
                    await destino.WriteAsync(buffer.AsMemory(0, leidos), ct);
                    bytes += leidos;
                }
            }
            catch (HttpRequestException ex)
            {
                return new ResultadoServidor<ArchivoDescargado>(
                    null, null, $"Se interrumpió la descarga: {ex.Message}", fecha);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                return new ResultadoServidor<ArchivoDescargado>(
                    null, null, "El servidor de actualizaciones no respondió a tiempo.", fecha);
            }

            // ToHexString yields uppercase while the expected value is lowercase, hence the
            // case-insensitive comparison.
            var calculado = Convert.ToHexString(hash.GetHashAndReset());
            return string.Equals(calculado, sha256, StringComparison.OrdinalIgnoreCase)
                ? new ResultadoServidor<ArchivoDescargado>(new ArchivoDescargado(bytes), null, null, fecha)
                : new ResultadoServidor<ArchivoDescargado>(null, null, MensajeHashNoCoincide, fecha);
        }
    }

    internal const string MensajeHashNoCoincide =
        "El archivo descargado no coincide con su SHA-256.";

    /// <summary>Aprueba la actualización a <paramref name="version"/>.</summary>
    public Task<ResultadoServidor<RespuestaAprobacion>> AprobarAsync(
        string credencial, string version, CancellationToken ct = default)
    {
        var mensaje = Crear(HttpMethod.Post, RutasApi.Aprobacion(version), credencial);
        mensaje.Content = JsonContent.Create(new SolicitudAprobacion("ahora"), options: Opciones);
        return EnviarJsonAsync<RespuestaAprobacion>(mensaje, ct);
    }

    /// <summary>Reporta cómo terminó la instalación.</summary>
    public async Task<ResultadoServidor<Recibido>> ReportarAsync(
        string credencial, string version, SolicitudReporte solicitud, CancellationToken ct = default)
    {
        using var mensaje = Crear(HttpMethod.Post, RutasApi.Reportes(version), credencial);
        mensaje.Content = JsonContent.Create(solicitud, options: Opciones);
        // A successful report has no body to read; Recibido only marks that the report was
        // accepted.
        var (respuesta, fault) = await EnviarAsync(mensaje, HttpCompletionOption.ResponseContentRead, ct);
        if (respuesta is null)
            return new ResultadoServidor<Recibido>(null, null, fault!);

        using (respuesta)
        {
            var fecha = respuesta.Headers.Date;
            return respuesta.IsSuccessStatusCode
                ? new ResultadoServidor<Recibido>(new Recibido(), null, null, fecha)
                : await ErrorDeRespuestaAsync<Recibido>(respuesta, ct);
        }
    }

    private async Task<ResultadoServidor<T>> EnviarJsonAsync<T>(HttpRequestMessage mensaje, CancellationToken ct)
        where T : class
    {
        // This method owns mensaje and disposes it, so the public callers hand it over without a
        // using.
        using (mensaje)
        {
            var (respuesta, fault) = await EnviarAsync(mensaje, HttpCompletionOption.ResponseContentRead, ct);
            if (respuesta is null)
                return new ResultadoServidor<T>(null, null, fault!);

            using (respuesta)
            {
                var fecha = respuesta.Headers.Date;
                // A malformed error body is reported as unreadable by ErrorDeRespuestaAsync; the try
                // guards the success body.
                try
                {
                    if (!respuesta.IsSuccessStatusCode)
                        return await ErrorDeRespuestaAsync<T>(respuesta, ct);

                    var cuerpo = await respuesta.Content.ReadFromJsonAsync<T>(Opciones, ct);
                    // A body consisting of the JSON literal null yields null here.
                    return cuerpo is null
                        ? new ResultadoServidor<T>(null, null, "Respuesta vacía del servidor de actualizaciones.", fecha)
                        : new ResultadoServidor<T>(cuerpo, null, null, fecha);
                }
                catch (JsonException)
                {
                    return new ResultadoServidor<T>(null, null, RespuestaIlegible, fecha);
                }
            }
        }
    }

    private async Task<(HttpResponseMessage? Respuesta, string? Fault)> EnviarAsync(
        HttpRequestMessage mensaje, HttpCompletionOption opcion, CancellationToken ct)
    {
        try
        {
            return (await _http.SendAsync(mensaje, opcion, ct), null);
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            // Error de validación del certificado TLS; no es cuestión de reintentar, así que se distingue
            // del corte de red.
            return (null, "No se pudo establecer una conexión segura con el servidor de actualizaciones (certificado no válido).");
        }
        catch (HttpRequestException ex)
        {
            return (null, $"No se pudo conectar con el servidor de actualizaciones: {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Expiró el timeout del cliente — no una cancelación del llamador.
            return (null, "El servidor de actualizaciones no respondió a tiempo.");
        }
    }

    /// <summary>
    /// Traduce una respuesta no exitosa (error unificado) a <see cref="ResultadoServidor{T}"/>:
    /// si el cuerpo trae el sobre de error (content-type JSON), el error; si no (p. ej. un 403 o 404 que
    /// no cumple el contrato), un fallo por código de estado.
    /// </summary>
    private static async Task<ResultadoServidor<T>> ErrorDeRespuestaAsync<T>(
        HttpResponseMessage respuesta, CancellationToken ct)
        where T : class
    {
        var fecha = respuesta.Headers.Date;
        ErrorApi? error;
        try
        {
            error = await LeerErrorAsync(respuesta, ct);
        }
        catch (JsonException)
        {
            return new ResultadoServidor<T>(null, null, RespuestaIlegible, fecha);
        }
        return error is not null
            ? new ResultadoServidor<T>(null, error, null, fecha)
            : new ResultadoServidor<T>(
                null, null, $"El servidor de actualizaciones respondió {(int)respuesta.StatusCode}.", fecha);
    }

    private static async Task<ErrorApi?> LeerErrorAsync(
        HttpResponseMessage respuesta, CancellationToken ct)
    {
        // Un error que no cumple el contrato llega sin el content-type JSON.
        var tipo = respuesta.Content.Headers.ContentType?.MediaType;
        // MediaType excludes parameters such as charset, so the comparison is exact on the type
        // alone.
        if (tipo is not ("application/json" or "application/problem+json"))
            return null;
        var error = await respuesta.Content.ReadFromJsonAsync<ErrorApi>(Opciones, ct);
        // An envelope without Codigo is treated as off-contract and falls back to the status code.
        return string.IsNullOrEmpty(error?.Codigo) ? null : error;
    }

    private static HttpRequestMessage Crear(HttpMethod metodo, string ruta, string credencial)
    {
        var mensaje = new HttpRequestMessage(metodo, ruta);
        mensaje.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credencial);
        return mensaje;
    }
}
