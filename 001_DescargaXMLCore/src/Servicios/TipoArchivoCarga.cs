namespace DescargaXML.Core.Servicios;

/// <summary>Qué es cada archivo separado de una carga.</summary>
public enum TipoArchivoCarga
{
    Desconocido,
    Xml,
    Metadata,
    Excedido,

    Cfdi = Xml,
    Omitido = Excedido
}
