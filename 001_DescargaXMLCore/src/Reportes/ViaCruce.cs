namespace DescargaXML.Core.Reportes;

/// <summary>Por dónde se liquidó un CFDI en el cruce contable.</summary>
public enum ViaCruce
{
    Ninguna,
    Directo,
    PorFactura,
    PorComplemento
}
