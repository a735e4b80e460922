/*
 * Plain classes that System.Text.Json maps to and from snake_case JSON keys through
 * JsonPropertyName. NarrativaWordMcp holds six optional text sections. NotaContadorMcp pairs a
 * text with a reference. AjusteWordMcp holds a reason and a list of LineaAjusteWordMcp lines, and
 * each line carries an account and two decimal amounts.
 */
namespace DescargaXML.Web.Mcp;

using System.Text.Json.Serialization;

public sealed class NarrativaWordMcp
{
    [JsonPropertyName("resumen")] public string? Resumen { get; set; }
    [JsonPropertyName("situacion_fiscal")] public string? SituacionFiscal { get; set; }
    [JsonPropertyName("estados_financieros")] public string? EstadosFinancieros { get; set; }
    [JsonPropertyName("razones")] public string? Razones { get; set; }
    [JsonPropertyName("calidad_informacion")] public string? CalidadInformacion { get; set; }
    [JsonPropertyName("ajustes_y_notas")] public string? AjustesYNotas { get; set; }
}

public sealed class NotaContadorMcp
{
    [JsonPropertyName("texto")] public string? Texto { get; set; }
    [JsonPropertyName("referencia")] public string? Referencia { get; set; }
}

public sealed class LineaAjusteWordMcp
{
    [JsonPropertyName("cuenta")] public string? Cuenta { get; set; }
    /// <summary>
    /// Cargo and Abono are non-nullable, so a line whose JSON lacks either amount reads as 0, not
    /// null.
    /// </summary>
    [JsonPropertyName("cargo")] public decimal Cargo { get; set; }
    [JsonPropertyName("abono")] public decimal Abono { get; set; }
}

public sealed class AjusteWordMcp
{
    [JsonPropertyName("motivo")] public string? Motivo { get; set; }
    /// <summary>
    /// A missing "lineas" key leaves Lineas null rather than an empty list.
    /// </summary>
    [JsonPropertyName("lineas")] public List<LineaAjusteWordMcp>? Lineas { get; set; }
}
