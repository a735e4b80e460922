namespace DescargaXML.Core.Reportes;

/// <summary>Proveedor o cliente de un comprobante.</summary>
public sealed record Contraparte(string? Rfc, string? Nombre, bool VariosNombres);
