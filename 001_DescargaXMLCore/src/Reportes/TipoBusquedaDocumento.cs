namespace DescargaXML.Core.Reportes;

/// <summary>Cómo se interpreta el texto de búsqueda de documento.</summary>
public enum TipoBusquedaDocumento
{
    Ninguna,
    UuidExacto,
    PrefijoUuid,
    Documento
}
