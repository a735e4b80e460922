namespace DescargaXML.Core.Reportes;

/// <summary>Empresa que no entra al reporte de contabilización, con el motivo.</summary>
public sealed record EmpresaOmitidaContabilizacion(string Rfc, string Motivo);
