namespace DescargaXML.Core.Almacen;

/// <summary>Lo que <see cref="IAlmacenArchivosEscritura.Stat"/> devuelve cuando el archivo está en el almacén.</summary>
public sealed record Encontrado(long Tamano, DateTime ModificadoUtc);
