using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

/// <summary>Importes de impuestos del historial, en pesos.</summary>
public static class ImpuestosHistorial
{
    /// <summary>
    /// IEPS trasladado en MXN: la suma de los traslados de IEPS; null si no hay ninguno.
    /// </summary>
    public static decimal? TrasladosIeps(IReadOnlyCollection<CfdiImpuesto> traslados) =>
        traslados.Count == 0 ? null : traslados.Sum(f => f.ImporteMxn);
}
