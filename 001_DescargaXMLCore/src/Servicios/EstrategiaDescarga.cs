namespace DescargaXML.Core.Servicios;

/// <summary>Cómo se bajan los faltantes de un lote de metadata.</summary>
public enum EstrategiaDescarga
{
    SinFaltantes,
    PorFolio,
    PorPaquete
}
