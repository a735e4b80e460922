using System.Text.Json;
using System.Text.Json.Serialization;

namespace DescargaXML.Dalriren;

/// <summary>
/// Error devuelto por DALRIREN (<c>{"code":400,"message":"Bad Request",...}</c>).
/// </summary>
public sealed class ErrorDalriren
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("cause")]
    public string? Cause { get; set; }

    [JsonPropertyName("clientMessage")]
    public string? ClientMessage { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    /// <summary>Intenta interpretar el cuerpo de error de DALRIREN; falla si no es un JSON reconocible.</summary>
    public static bool TryParse(string? cuerpo, out ErrorDalriren error)
    {
        // error is never null, even when the method returns false; a failure leaves an empty
        // instance.
        error = new ErrorDalriren();
        // Only a JSON object can be an error; arrays such as a successful result return false at
        // once.
        if (string.IsNullOrWhiteSpace(cuerpo) || !cuerpo.TrimStart().StartsWith('{'))
        {
            return false;
        }

        try
        {
            var posible = JsonSerializer.Deserialize<ErrorDalriren>(cuerpo);
            // Both code and message are required so that an arbitrary JSON object is not taken for
            // an error.
            if (posible?.Code is not null && posible.Message is not null)
            {
                error = posible;
                return true;
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }

    /// <summary>Convierte el error en su excepción compartida para que la app lo capture igual.</summary>
    public DalrirenApiException AExcepcion() =>
        new($"DALRIREN devolvió error {Code}: {Message ?? Cause ?? "sin detalle"}", Code, ClientMessage);
}
