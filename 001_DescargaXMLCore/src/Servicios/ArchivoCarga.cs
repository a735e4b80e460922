namespace DescargaXML.Core.Servicios;

/// <summary>
/// Un archivo ya separado del paquete recibido. Los <c>.zip</c> originales
/// desaparecen: lo que queda es el XML del CFDI y, si venía, el metadata del
/// buzón.
/// </summary>
public sealed record ArchivoCarga(
    string Nombre,
    TipoArchivoCarga Tipo,
    byte[] Contenido,
    string? Motivo = null);
