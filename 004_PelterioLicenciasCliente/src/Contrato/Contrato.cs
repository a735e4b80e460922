using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelterio.Licencias.Cliente.Contrato;

/// <summary>
/// Serialización JSON del contrato compartido, con los valores por defecto web
/// (<c>camelCase</c>).
/// </summary>
public static class SerializacionLicencias
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching on read; the envelopes'
    /// explicit JsonPropertyName values take precedence for naming.
    /// </summary>
    public static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Sobre firmado sin conexión: el <c>Datos</c> es un cuerpo ya serializado y la
/// firma cubre los bytes de ese texto (no una re-serialización). <c>Kid</c>
/// anuncia qué clave firmó para poder rotarla.
/// </summary>
public sealed record SobreLicencia(
    [property: JsonPropertyName("kid")] string Kid,
    [property: JsonPropertyName("datos")] string Datos,
    [property: JsonPropertyName("firma")] string Firma)
{
    /// <summary>
    /// Datos is written as a JSON string, so the signed text travels inside the envelope byte for
    /// byte.
    /// </summary>
    public string ASerializado() => JsonSerializer.Serialize(this, SerializacionLicencias.Opciones);

    public static SobreLicencia? DeSerializado(string json)
    {
        // Malformed JSON gives null instead of throwing, and so does a literal null. A null
        // argument still throws. Missing fields arrive as null despite the non-nullable types, so
        // callers must check each one.
        try { return JsonSerializer.Deserialize<SobreLicencia>(json, SerializacionLicencias.Opciones); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Cuerpo firmado del sobre de registro del trial.
/// </summary>
/// <param name="Huella">Identificador estable del equipo, elegido por el cliente.</param>
/// <param name="PrimerContactoUtc">Instante del primer contacto de esa huella con el servicio.</param>
/// <param name="DiasGraciaInicial">Ventana de gracia del registro, en días.</param>
/// <param name="ExentoHasta">Si no es nula, fecha hasta la que el registro está exento.</param>
/// <param name="EmitidoEl">Instante de la emisión del certificado.</param>
public sealed record DatosRegistro(
    string Huella,
    DateTimeOffset PrimerContactoUtc,
    int DiasGraciaInicial,
    DateTimeOffset? ExentoHasta,
    DateTimeOffset EmitidoEl);

/// <summary>
/// Sobre firmado del registro del trial. Mismo framing que <see cref="SobreLicencia"/>
/// pero como tipo propio, para no acoplar dos contratos que evolucionan por separado.
/// </summary>
public sealed record SobreRegistro(
    [property: JsonPropertyName("kid")] string Kid,
    [property: JsonPropertyName("datos")] string Datos,
    [property: JsonPropertyName("firma")] string Firma)
{
    public string ASerializado() => JsonSerializer.Serialize(this, SerializacionLicencias.Opciones);

    public static SobreRegistro? DeSerializado(string json)
    {
        // Same rules as SobreLicencia.DeSerializado.
        try { return JsonSerializer.Deserialize<SobreRegistro>(json, SerializacionLicencias.Opciones); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Identificadores de los módulos que puede abarcar un certificado.
/// </summary>
public static class ModulosLicencia
{
    public const string McpClaude = "mcp-claude";
}
