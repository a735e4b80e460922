namespace DescargaXML.Core.Reportes.Anticipos;

/// <summary>Papel con el que un CFDI entra al estado de cuenta de un anticipo.</summary>
public enum PapelDocumento
{
    Anticipo,
    Factura,
    Egreso,
    Devolucion
}
