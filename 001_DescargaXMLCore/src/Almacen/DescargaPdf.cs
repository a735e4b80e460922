namespace DescargaXML.Core.Almacen;

/// <summary>Descarga de un PDF de columna: bytes y nombre para el cliente.</summary>
public sealed record DescargaPdf(string NombreArchivo, ResultadoLectura Lectura);
