namespace DescargaXML.Core.Cfdi;

/// Datos extraídos de un CFDI XML.
/// Los campos opcionales que no se pueblan quedan con su valor por defecto.
public sealed record CfdiDatos(
    string Uuid,
    string RfcEmisor,
    string RfcReceptor,
    DateTime Fecha,
    decimal Total,
    string TipoComprobante,
    decimal Subtotal,
    decimal? ImpuestosTrasladados,
    decimal? ImpuestosRetenidos,
    string FormaPago,
    string MetodoPago,
    string Moneda,
    string NombreEmisor,
    string NombreReceptor,
    decimal? TipoCambio = null,
    decimal? NominaPercepciones = null,
    decimal? NominaOtrosPagos = null,
    decimal? NominaDeducciones = null,
    decimal? PagoMontoMxn = null,
    decimal? PagoIvaTrasladadoMxn = null,
    IReadOnlyList<ImpuestoLeido>? Impuestos = null,
    string? Serie = null,
    string? Folio = null,
    IReadOnlyList<RelacionLeida>? Relaciones = null,
    DatosPago? Pago = null,
    DateTime? NominaFechaPago = null,
    string? UsoCfdi = null,
    bool EsAnticipo = false,
    string? RegimenFiscalEmisor = null,
    EstadoCuentaCombustible? Combustible = null,
    IReadOnlyList<ConceptoPedimentoLeido>? Pedimentos = null,
    string? RegimenFiscalReceptor = null,
    // Número de conceptos del CFDI que traen CuentaPredial. Default 0.
    int ConceptosConCuentaPredial = 0,
    // Conceptos completos del CFDI. Default null = no se hidrata.
    IReadOnlyList<ConceptoCfdi>? Conceptos = null,
    // Nomina 1.2 — Emisor/RegistroPatronal.
    string? RegistroPatronal = null,
    // Comprobante/NoCertificado.
    string? NoCertificado = null,
    // Vencimiento (UTC) del certificado del emisor. Default null.
    DateTime? CertificadoVenceUtc = null);
