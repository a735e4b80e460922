namespace DescargaXML.Core.Reportes;

/// <summary>Comparativo de los estados financieros.</summary>
public enum ModoComparativo
{
    Ninguno,
    AnioAnterior,
    Explicito
}
