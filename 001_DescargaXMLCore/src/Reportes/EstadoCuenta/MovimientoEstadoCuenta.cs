namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>
/// Un movimiento que compone el detalle de un estado de cuenta: una factura a crédito (cargo) o un
/// pago recibido que la amortiza (abono).
/// </summary>
/// <param name="Fecha">Fecha del CFDI (facturas) o del pago (abonos).</param>
/// <param name="Tipo">Clasificación para el reporte: "Factura", "Pago", "Nota NC" o "Nota ND".</param>
/// <param name="SerieFolio">Serie y folio del CFDI ("A 123"), o "" si no aplica (como en el documento).</param>
/// <param name="UuidDocumento">UUID del CFDI (factura) o del pago (abono).</param>
/// <param name="Parcialidad">Número de parcialidad del pago, o <c>null</c> en una factura.</param>
/// <param name="FormaPago">Clave SAT de forma de pago (catálogo c_FormaPago).</param>
/// <param name="Importe">Monto del movimiento, en la moneda del documento.</param>
/// <param name="Aplicado">En una factura: <c>true</c> si ya está pagada o parcialmente pagada. En un
/// abono: <c>true</c> si todo el monto del pago se aplica a facturas de esta empresa de origen.</param>
/// <param name="Observacion">Nota o situación a mostrar en la columna "Observaciones/Estado".</param>
/// <param name="CfdiId">
/// <c>Cfdis</c>.<c>Id</c> interno del documento, o <c>0</c> cuando aún no se conoce el documento
/// local (p. ej. un pago que referencia a un CFDI sin descargar en esta empresa). Es el dato con el
/// que la pantalla permite descargar el XML y consultar los datos de pago del documento.
/// </param>
/// <param name="SaldoAnterior">
/// Saldo pendiente antes de este movimiento; en un abono, cuánto faltaba por amortizar antes de
/// aplicarlo. <c>null</c> si no aplica.
/// </param>
/// <param name="SaldoInsoluto">
/// Lo que queda por pagar después de este movimiento: el saldo de la factura en un cargo
/// (<c>Parcialidad == null</c>), el <c>ImpSaldoInsoluto</c> declarado en una parcialidad.
/// <c>null</c> si no aplica.
/// </param>
/// <param name="Moneda">
/// Clave SAT de moneda (catálogo c_Moneda) de este movimiento; <c>null</c> si no aplica o no se pudo
/// determinar.
/// </param>
public sealed record MovimientoEstadoCuenta(
    DateTime Fecha,
    string Tipo,
    string SerieFolio,
    string? UuidDocumento,
    int? Parcialidad,
    string FormaPago,
    decimal Importe,
    bool Aplicado,
    string Observacion,
    int CfdiId = 0,
    decimal? SaldoAnterior = null,
    decimal? SaldoInsoluto = null,
    string? Moneda = null);
