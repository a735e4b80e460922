/*
 * Maps enum values to and from the JSON text names given in a fixed table, keeping a reverse table
 * so that reading can look up each name directly.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Convierte un enum desde y hacia los nombres JSON dados en una tabla fija.
/// </summary>
internal sealed class ConvertidorEnumMinusculas<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly IReadOnlyDictionary<T, string> _nombres;
    private readonly Dictionary<string, T> _valores;

    public ConvertidorEnumMinusculas(IReadOnlyDictionary<T, string> nombres)
    {
        _nombres = nombres;
        // The reverse table is case-sensitive, and building it throws if two values share one
        // name.
        _valores = nombres.ToDictionary(par => par.Value, par => par.Key, StringComparer.Ordinal);
    }

    public override T Read(ref Utf8JsonReader lector, Type tipo, JsonSerializerOptions opciones)
    {
        // Numbers and JSON null are rejected here, so a numeric enum value is never accepted.
        if (lector.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Se esperaba un texto para " + typeof(T).Name + ".");
        }

        var texto = lector.GetString();
        if (texto is not null && _valores.TryGetValue(texto, out var valor))
        {
            return valor;
        }

        throw new JsonException($"Valor desconocido para {typeof(T).Name}: {texto}.");
    }

    /// <summary>
    /// A value missing from the table makes the indexer throw instead of writing anything.
    /// </summary>
    public override void Write(Utf8JsonWriter escritor, T valor, JsonSerializerOptions opciones) =>
        escritor.WriteStringValue(_nombres[valor]);
}
