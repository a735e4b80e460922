namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Pago aplicado a una factura individual (DoctoRelacionado) dentro de un REP.
/// Permite detectar REPs cuya <c>FechaPago</c> es anterior a la fecha del CFDI/CP pagado.
/// Puro en tipos primitivos, sin dependencias de paquetes externos.
/// </summary>
public sealed record PagoAplicado(
    int RepId,                       // Id del registro en `comprobantes` del REP emisor
    string RepUuid,                  // UUIDComprobante = TimbreFiscalDigital[@UUID] del REP
    string UuidFactura,              // IdDocumento del DoctoRelacionado = UUID de la factura original
    int? NumParcialidad,             // Número de parcialidad del pago aplicado a la factura
    decimal? ImportePagado,          // Monto aplicado bajo la moneda del DoctoRelacionado
    string? MonedaDocumento,         // Moneda del DoctoRelacionado (p.ej. "MXN", "USD")
    decimal? SaldoAnterior,          // Saldo previo antes del pago en moneda del DoctoRelacionado
    decimal? SaldoInsoluto,          // Saldo restante tras el pago; 0 = última parcialidad del PPD
    DateTime? FechaPago,             // Fecha del pago en el Complemento PagosXML (frecuentemente hora 00:00:00)
    DateTime FechaRep,               // Fecha de timbrado del REP emisor
    decimal? TotalRepMxn);           // Monto total del REP en MXN (columna Total de la tabla comprobantes)
