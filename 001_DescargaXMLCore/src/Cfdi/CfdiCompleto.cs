/*
 * Holds one CFDI invoice as an immutable record: header, amounts, issuer, receiver, line items,
 * taxes, stamp and optional complements.
 */
namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Parameters after Timbre default to null, so callers may leave them out; record equality compares
/// the list members by reference, not by content.
/// </summary>
public sealed record CfdiCompleto(
    string Version,
    string Serie,
    string Folio,
    DateTime Fecha,
    string TipoComprobante,
    string FormaPago,
    string MetodoPago,
    string CondicionesDePago,
    string Moneda,
    string TipoCambio,
    string LugarExpedicion,
    decimal Subtotal,
    decimal? Descuento,
    decimal Total,
    string RfcEmisor,
    string NombreEmisor,
    string RegimenFiscalEmisor,
    string RfcReceptor,
    string NombreReceptor,
    string UsoCfdi,
    string NoCertificado,
    string SelloCfd,
    IReadOnlyList<ConceptoCfdi> Conceptos,
    IReadOnlyList<ImpuestoCfdi> Impuestos,
    TimbreCfdi Timbre,
    string? Exportacion = null,
    string? RegimenFiscalReceptor = null,
    string? DomicilioFiscalReceptor = null,
    IReadOnlyList<CfdiRelacionadoCfdi>? Relacionados = null,
    PagosCfdi? Pagos = null,
    NominaCfdi? Nomina = null,
    EstadoCuentaCombustible? Combustible = null);
