/*
 * Defines the JSON shapes exchanged with the update server's HTTP API and the relative paths it is
 * called on. RutasApi builds each path from a version or a SHA-256 hash. ResultadoServidor wraps
 * one call's outcome as a value, an API rejection or a network error message, with an optional
 * server date.
 */
using System.Text.Json.Serialization;
using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Http;

public sealed record VersionDisponible(
    string Version,
    TipoVersion Tipo,
    DateTimeOffset PublicadaUtc,
    string Notas,
    EstadoActualizacion Estado,
    string? Error);

public sealed record RespuestaConsulta(
    string Instalada,
    bool RequiereInstaladorCompleto,
    DestinoActualizacion Destino,
    IReadOnlyList<VersionDisponible> Disponibles,
    string? Motivo = null);

public sealed record SolicitudAprobacion(string Modalidad);

public sealed record RespuestaAprobacion(
    string Version,
    EstadoActualizacion Estado);

/// <summary>
/// The attribute targets the generated property, so Mensaje is serialized under the JSON name
/// "error".
/// </summary>
public sealed record SolicitudReporte(
    EstadoReporte Estado,
    [property: JsonPropertyName("error")] string? Mensaje);

/// <summary>
/// Has no members, so it can serve as the class-typed T of ResultadoServidor for calls whose reply
/// carries no data.
/// </summary>
public sealed record Recibido;

public sealed record ErrorApi(
    string Codigo,
    string Mensaje);

public static class RutasApi
{
    public const string Consulta = "api/v1/actualizaciones";
    public static string Manifiesto(string version) => $"api/v1/actualizaciones/{version}/manifiesto";
    public static string Archivo(string sha256) => $"api/v1/actualizaciones/archivos/{sha256}";
    public static string Aprobacion(string version) => $"api/v1/actualizaciones/{version}/aprobacion";
    public static string Reportes(string version) => $"api/v1/actualizaciones/{version}/reportes";
}

public sealed record ResultadoServidor<T>(T? Valor, ErrorApi? Rechazo, string? ErrorRed, DateTimeOffset? FechaServidor = null)
    where T : class
{
    /// <summary>
    /// Depends only on Valor: a set Rechazo or ErrorRed with a null Valor gives false.
    /// </summary>
    public bool Aceptado => Valor is not null;
}
