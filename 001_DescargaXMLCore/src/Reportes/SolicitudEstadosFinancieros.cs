namespace DescargaXML.Core.Reportes;

/// <summary>
/// Contrato del servicio que calcula los estados financieros.
/// </summary>
public sealed record SolicitudEstadosFinancieros(
    RangoMeses Rango,
    ModoComparativo Comparativo = ModoComparativo.Ninguno,
    RangoMeses? RangoComparativo = null,
    string? Base = null,
    bool SinCache = false)
{
    /// <summary>
    /// El comparativo ya resuelto a un rango concreto según el modo.
    /// null cuando no hay comparativo.
    /// </summary>
    public RangoMeses? ComparativoResuelto => Comparativo switch
    {
        ModoComparativo.AnioAnterior => Rango.UnAnioAntes(),
        ModoComparativo.Explicito => RangoComparativo,
        _ => null,
    };
}
