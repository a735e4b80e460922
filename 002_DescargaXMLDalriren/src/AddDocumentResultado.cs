using System.Text.Json;
using System.Text.Json.Serialization;

namespace DescargaXML.Dalriren;

/// <summary>
/// Resultado del alta de un documento: un arreglo cuyo primer elemento indica si el XML se insertó
/// (<see cref="MsgInsertado"/>) o si ya existía en el ADD (<see cref="MsgYaExiste"/>).
/// </summary>
public sealed class AddDocumentResultado
{
    /// <summary>
    /// EsExito compares these exact texts ordinally, so any change in the service's wording or
    /// accents turns a success into a failure.
    /// </summary>
    private const string MsgInsertado = "El documento se inserto correctamente";
    private const string MsgYaExiste = "El documento ya existe en el ADD";

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("guiddoc")]
    public string? GuidDoc { get; set; }

    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("fecha")]
    public string? Fecha { get; set; }

    [JsonPropertyName("aplicationtype")]
    public string? ApplicationType { get; set; }

    /// <summary>True si DALRIREN publicó el XML o ya lo tenía publicado.</summary>
    public bool EsExito => Msg is MsgInsertado or MsgYaExiste;

    /// <summary>
    /// Intenta interpretar el cuerpo como <see cref="AddDocumentResultado"/>.
    /// </summary>
    public static bool TryParse(string? cuerpo, out AddDocumentResultado? resultado)
    {
        resultado = null;
        // Only a JSON array can be a result; an error object returns false here without attempting
        // deserialization.
        if (string.IsNullOrWhiteSpace(cuerpo) || !cuerpo.TrimStart().StartsWith('['))
        {
            return false;
        }

        try
        {
            var lista = JsonSerializer.Deserialize<List<AddDocumentResultado>>(cuerpo);
            // Only the first element counts, and it must carry msg, so an array of another shape
            // is rejected.
            if (lista is { Count: > 0 } && lista[0].Msg is not null)
            {
                resultado = lista[0];
                return true;
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }
}
