/*
 * Holds one withheld tax with its amount, an optional base, tax and payment type.
 */
namespace DescargaXML.Core.Retenciones;

public sealed record ImpuestoRetenido(
    decimal? Base,
    string? Impuesto,
    decimal Monto,
    string? TipoPago);
