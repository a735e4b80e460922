namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Datos de un pago de un CFDI de Tipo P (Pago de complemento).
/// </summary>
public sealed record DatosPago(
    string? Moneda,
    decimal? TipoCambio,
    DateTime? FechaPago,
    decimal? Subtotal,
    decimal? Trasladados,
    decimal? Retenidos,
    decimal? Monto,
    decimal? SubtotalMxn,
    decimal? TrasladadosMxn,
    decimal? RetenidosMxn);
