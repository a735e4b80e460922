namespace DescargaXML.Core.Word;

/// <summary>Los textos que redactó la IA, uno por sección del Word, y las preguntas para el contador.</summary>
public sealed class NarrativaAnalisis
{
    public string? Resumen { get; init; }
    public string? SituacionFiscal { get; init; }
    public string? EstadosFinancieros { get; init; }
    public string? Razones { get; init; }
    public string? CalidadInformacion { get; init; }
    public string? AjustesYNotas { get; init; }
    public IReadOnlyList<string> Preguntas { get; init; } = [];
}
