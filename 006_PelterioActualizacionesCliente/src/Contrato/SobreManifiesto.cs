/*
 * Carries signed manifest data with its key id and signature, and converts the envelope to and
 * from JSON using the fields kid, datos and firma.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

using System.Text.Json;
using System.Text.Json.Serialization;

// Transporta un manifiesto firmado con su firma y la clave que la respalda.
public sealed record SobreManifiesto(
    [property: JsonPropertyName("kid")]
    string Kid,
    [property: JsonPropertyName("datos")]
    string Datos,
    [property: JsonPropertyName("firma")]
    string Firma)
{
    public string ASerializado() => JsonSerializer.Serialize(this, SerializacionActualizaciones.Opciones);

    public static SobreManifiesto? DeSerializado(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<SobreManifiesto>(json, SerializacionActualizaciones.Opciones);
        }
        catch (JsonException)
        {
            // Malformed JSON gives null instead of an exception.
            return null;
        }
    }
}
