namespace DescargaXML.Core.Word;

/// <summary>Fecha (UTC) y tamaño en bytes del Word de formato cargado.</summary>
public sealed record InfoFormatoAnalisis(DateTime FechaUtc, long Tamano);
