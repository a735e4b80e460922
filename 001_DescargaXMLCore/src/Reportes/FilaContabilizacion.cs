namespace DescargaXML.Core.Reportes;

/// <summary>Un renglón del detalle de contabilización: un CFDI y, si la hay, una de sus pólizas.</summary>
public sealed record FilaContabilizacion(
    string EmpresaRfc,
    DateTime Fecha,
    string SerieFolio,
    string Uuid,
    string Tipo,
    string RfcContraparte,
    string NombreContraparte,
    string Estatus,
    string Moneda,
    decimal? TipoCambio,
    decimal Subtotal,
    decimal? IvaTrasladado,
    decimal? Ieps,
    decimal? IvaRetenido,
    decimal? IsrRetenido,
    decimal Total,
    string Contabilizacion,
    string? TipoPoliza,
    int? FolioPoliza,
    string? Periodo,
    DateTime? FechaPoliza,
    int CfdiId);
