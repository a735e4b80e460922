namespace DescargaXML.Core.Cfdi;

/// <summary>Impuesto de un concepto o de un pago: Tipo es "Traslado" o "Retención".</summary>
public sealed record ImpuestoConceptoCfdi(
    string Tipo,
    string Impuesto,
    string? TipoFactor,
    decimal? TasaOCuota,
    decimal? Base,
    decimal? Importe);
