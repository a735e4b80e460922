/*
 * Asks the update server which versions are available for the installed binary, and approves one
 * of them. Missing credentials, server refusals and network failures come back as result objects,
 * not exceptions. Each method first awaits the credential delegate. A null token returns the
 * no-license result without contacting the server. Otherwise the token is passed to the generic
 * client, and its result is mapped to this layer's status types.
 */
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Http;

namespace DescargaXML.Core.Actualizaciones;

/// <summary>
/// Habla con el servidor usando el cliente genérico <c>Pelterio.Actualizaciones.Cliente</c> desde la
/// identidad del binario: su versión instalada y su credencial.
/// </summary>
public sealed class ServicioActualizacionesAgente : IConsultaActualizaciones
{
    public const string MensajeSinRed =
        "No se pudo contactar al servidor de actualizaciones de PELTERIO; revisa la conexión a internet del servidor.";

    public const string MensajeSinLicencia = "La licencia no está activada.";

    private readonly Func<CancellationToken, Task<string?>> _credencial;
    private readonly ClienteActualizaciones _cliente;

    public ServicioActualizacionesAgente(Func<CancellationToken, Task<string?>> credencial, ClienteActualizaciones cliente)
    {
        _credencial = credencial;
        _cliente = cliente;
    }

    /// <summary>
    /// Parsed again on every access from the product's current version string, with no caching.
    /// </summary>
    private static VersionProducto Instalada => VersionProducto.Parse(Licencias.VersionProducto.Actual);

    /// <inheritdoc />
    public async Task<ConsultaActualizaciones> ConsultarAsync(CancellationToken ct)
    {
        string? token = await _credencial(ct);
        if (token is null)
        {
            return new ConsultaActualizaciones(EstadoConsulta.SinLicencia, null, MensajeSinLicencia);
        }

        ResultadoServidor<RespuestaConsulta> resultado = await _cliente.ConsultarAsync(token, Instalada, ct);
        // The patterns are tried in order. A value wins over a rejection, and when neither is
        // present the result is treated as a network failure. That failure uses the client's error
        // text, or the fixed no-network message when the client gives none.
        return resultado switch
        {
            { Valor: { } respuesta } => new ConsultaActualizaciones(EstadoConsulta.Lista, respuesta, null),
            { Rechazo: { } rechazo } => new ConsultaActualizaciones(EstadoConsulta.Rechazada, null, rechazo.Mensaje),
            _ => new ConsultaActualizaciones(EstadoConsulta.SinConexion, null, resultado.ErrorRed ?? MensajeSinRed),
        };
    }

    /// <inheritdoc />
    public async Task<ResultadoAprobacion> AprobarAsync(string version, CancellationToken ct)
    {
        string? token = await _credencial(ct);
        if (token is null)
        {
            return new ResultadoAprobacion(false, MensajeSinLicencia);
        }

        ResultadoServidor<RespuestaAprobacion> resultado = await _cliente.AprobarAsync(token, version, ct);
        // Success depends only on Aceptado. On failure the message falls back from the rejection
        // text to the network error to the fixed no-network message.
        return resultado.Aceptado
            ? new ResultadoAprobacion(true, null)
            : new ResultadoAprobacion(false, resultado.Rechazo?.Mensaje ?? resultado.ErrorRed ?? MensajeSinRed);
    }
}
