/*
 * Input for the Word analysis document, set once through init-only properties. Text fields default
 * to empty and lists to empty collections, while the optional sections stay null.
 */
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Word;

/// <summary>Todo lo que entra al Word del análisis; lo que falta se omite en el documento.</summary>
public sealed class DatosAnalisisWord
{
    public string EmpresaNombre { get; init; } = "";
    public string EmpresaRfc { get; init; } = "";
    public RangoMeses Rango { get; init; }
    public string? BaseContable { get; init; }
    public SituacionFiscalMcp? Situacion { get; init; }
    public ResultadoEstadosFinancieros? Estados { get; init; }
    public ResultadoRevisionContable? Revision { get; init; }
    public string? AvisoCruce { get; init; }
    /// <summary>
    /// Narrativa always starts as a new instance, which lets the generator read its parts without a
    /// null check.
    /// </summary>
    public NarrativaAnalisis Narrativa { get; init; } = new();
    public IReadOnlyList<NotaContador> Notas { get; init; } = [];
    public IReadOnlyList<AjustePropuesto> Ajustes { get; init; } = [];
    public string? AvisoCifrasCambiadas { get; init; }
}
