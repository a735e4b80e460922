namespace DescargaXML.Core.Reportes;

/// <summary>
/// Un UUID que fue sustituido por otro comprobante.
/// </summary>
public sealed record UuidSustituido(string Uuid, int? Id);
