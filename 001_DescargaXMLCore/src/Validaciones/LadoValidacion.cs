namespace DescargaXML.Core.Validaciones;

/// <summary>A qué CFDI aplica una validación: emitidos, recibidos o ambos.</summary>
public enum LadoValidacion
{
    Ambos,
    Emitidas,
    Recibidas
}
