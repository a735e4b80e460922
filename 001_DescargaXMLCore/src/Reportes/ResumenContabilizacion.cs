namespace DescargaXML.Core.Reportes;

/// <summary>Resumen de contabilización de una empresa en una moneda: conteos y totales de sus CFDI.</summary>
public sealed record ResumenContabilizacion(
    string EmpresaRfc,
    string Moneda,
    int Cfdis,
    int Contabilizados,
    int NoContabilizados,
    decimal TotalContabilizado,
    decimal TotalNoContabilizado);
