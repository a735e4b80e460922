namespace DescargaXML.Core.Reportes;

/// <summary>Filtro por impuesto de <see cref="FiltrosImpuestoIva"/>; Ninguno no filtra.</summary>
public enum ImpuestoIvaFiltro
{
    Ninguno,
    Iva16,
    Iva8,
    IvaOtras,
    IvaNotas,
    IvaPagos,
    IvaNeto,
    Ieps,
    IvaRetenido,
    IsrRetenido
}
