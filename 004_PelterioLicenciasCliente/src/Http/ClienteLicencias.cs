/*
 * Sends activation, renewal and registration requests to the licensing server as JSON POSTs, and
 * turns every outcome into a ResultadoServidor instead of throwing. The public methods only build
 * the request, and EnviarAsync sends it. EnviarAsync sorts the outcome into a transport failure, a
 * server rejection or an unreadable body, and keeps the response Date header. The routes are
 * relative, so the injected HttpClient needs a BaseAddress. Renewal sends a bearer credential,
 * while activation and registration send none.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

using Pelterio.Licencias.Cliente.Estado;

using System.Net.Http;
using System.Security.Authentication;

namespace Pelterio.Licencias.Cliente.Http;

/// <summary>
/// EnviarAsync sets exactly one of Valor, Rechazo and ErrorRed: the parsed body, a rejection that
/// has a code, or a readable failure message. FechaServidor is null when no response arrived.
/// </summary>
public sealed record ResultadoServidor<T>(
    T? Valor,
    ErrorApi? Rechazo,
    string? ErrorRed,
    DateTimeOffset? FechaServidor)
    where T : class
{

    public bool Aceptado => Valor is not null;

    /// <summary>Razón por la que el servidor rechaza esta activación, si el rechazo la especifica.</summary>
    public MotivoLicencia? MotivoBloqueo => Rechazo?.Codigo switch
    {
        "revocada" => MotivoLicencia.Revocada,
        "equipo_liberado" => MotivoLicencia.EquipoLiberado,
        _ => null,
    };

}

public sealed class ClienteLicencias
{

    private readonly HttpClient _http;

    public ClienteLicencias(HttpClient http)
    {
        _http = http;
    }

    public Task<ResultadoServidor<RespuestaActivacion>> ActivarAsync(
        SolicitudActivacion solicitud,
        CancellationToken ct = default)
    {
        var mensaje = new HttpRequestMessage(HttpMethod.Post, "api/v1/activaciones")
        {
            Content = JsonContent.Create(solicitud),
        };
        return EnviarAsync<RespuestaActivacion>(mensaje, ct);
    }

    public Task<ResultadoServidor<RespuestaRenovacion>> RenovarAsync(
        string credencial,
        SolicitudRenovacion solicitud,
        CancellationToken ct = default)
    {
        var mensaje = new HttpRequestMessage(HttpMethod.Post, "api/v1/renovaciones")
        {
            Content = JsonContent.Create(solicitud),
        };
        mensaje.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial);
        return EnviarAsync<RespuestaRenovacion>(mensaje, ct);
    }

    public Task<ResultadoServidor<RespuestaRegistro>> RegistrarAsync(
        SolicitudRegistro solicitud,
        CancellationToken ct = default)
    {
        var mensaje = new HttpRequestMessage(HttpMethod.Post, "api/v1/registros")
        {
            Content = JsonContent.Create(solicitud),
        };
        return EnviarAsync<RespuestaRegistro>(mensaje, ct);
    }

    private async Task<ResultadoServidor<T>> EnviarAsync<T>(
        HttpRequestMessage mensaje,
        CancellationToken ct)
        where T : class
    {
        // Disposing the request here releases its JSON content whether sending succeeds, fails or
        // throws.
        using var _ = mensaje;

        HttpResponseMessage respuesta;
        try
        {
            respuesta = await _http.SendAsync(mensaje, ct);
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            // A TLS handshake failure, such as an invalid server certificate, arrives as an
            // HttpRequestException wrapping AuthenticationException, so it is reported apart from
            // ordinary connection errors.
            return new ResultadoServidor<T>(null, null,
                "No se pudo establecer una conexión segura con el servidor de licencias (certificado no válido).", null);
        }
        catch (HttpRequestException ex)
        {
            return new ResultadoServidor<T>(null, null,
                "No se pudo conectar con el servidor de licencias: " + ex.Message, null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // An HttpClient timeout also surfaces as TaskCanceledException. If the caller's own
            // token asked for cancellation, this filter fails and the exception propagates.
            return new ResultadoServidor<T>(null, null,
                "El servidor de licencias no respondió a tiempo.", null);
        }

        using (respuesta)
        {
            var fecha = respuesta.Headers.Date;
            try
            {
                if (respuesta.IsSuccessStatusCode)
                {
                    var valor = await respuesta.Content.ReadFromJsonAsync<T>(ct);
                    // A body of literal JSON null deserializes to null and counts as a failure, so
                    // Aceptado holds only with a usable value.
                    return valor is null
                        ? new ResultadoServidor<T>(null, null, "Respuesta vacía del servidor de licencias.", fecha)
                        : new ResultadoServidor<T>(valor, null, null, fecha);
                }

                // A failure status becomes a Rechazo only when the body is a JSON error with a
                // code. Otherwise only the number is reported; for example, a 503 HTML page gives
                // "respondió 503".
                var rechazo = await LeerErrorAsync(respuesta, ct);
                return rechazo is null
                    ? new ResultadoServidor<T>(null, null,
                        $"El servidor de licencias respondió {(int)respuesta.StatusCode}.", fecha)
                    : new ResultadoServidor<T>(null, rechazo, null, fecha);
            }
            catch (JsonException)
            {
                // This also covers a malformed error body read by LeerErrorAsync, because that
                // call runs inside the same try.
                return new ResultadoServidor<T>(null, null, "Respuesta ilegible del servidor de licencias.", fecha);
            }
        }
    }

    private static async Task<ErrorApi?> LeerErrorAsync(
        HttpResponseMessage respuesta,
        CancellationToken ct)
    {
        var tipo = respuesta.Content.Headers.ContentType?.MediaType;
        // MediaType leaves out parameters, so "application/json; charset=utf-8" still matches. A
        // missing or different content type means there is no structured error.
        if (tipo is not ("application/json" or "application/problem+json"))
        {
            return null;
        }

        var error = await respuesta.Content.ReadFromJsonAsync<ErrorApi>(ct);
        // An error without a Codigo is dropped, so the caller falls back to the status-code
        // message.
        return string.IsNullOrEmpty(error?.Codigo) ? null : error;
    }

}

public sealed record SolicitudActivacion(
    string Clave,
    string Huella,
    string NombreEquipo,
    string Version,
    int EmpresasActivas);

public sealed record RespuestaActivacion(
    Contrato.SobreLicencia Sobre,
    string Credencial,
    Contrato.SobreRegistro? Registro = null);

public sealed record SolicitudRenovacion(
    string Huella,
    string NombreEquipo,
    string Version,
    int EmpresasActivas);

public sealed record RespuestaRenovacion(Contrato.SobreLicencia Sobre);
