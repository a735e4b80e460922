namespace DescargaXML.Core.Reportes;

/// <summary>
/// Un comprobante sustituto: su identificador, su UUID y su fecha.
/// </summary>
public sealed record CfdiSustituto(int Id, string Uuid, DateTime Fecha);
