namespace DescargaXML.Core.Exportacion;

/// <summary>Un archivo generado por una descarga, listo para enviar al cliente.</summary>
public sealed record ArchivoDescarga(string Nombre, string ContentType, byte[] Contenido);
