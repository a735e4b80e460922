/*
 * One tax entry with its rate, and its base and amount in MXN and in its own currency.
 */
namespace DescargaXML.Core.Cfdi;

public sealed record ImpuestoLeido(
    OrigenImpuesto Origen,
    TipoImpuesto Tipo,
    string Impuesto,
    string? TipoFactor,
    decimal? TasaOCuota,
    decimal? BaseMxn,
    decimal ImporteMxn,
    decimal Importe = 0m,
    decimal? Base = null,
    string? Moneda = null);
