namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>
/// Una fila del estado de cuenta: una factura con saldo pendiente, su clasificación de vencimiento y el
/// detalle de sus movimientos (facturación y pagos, en orden cronológico; vacía en el resumen).
/// </summary>
/// <remarks>
/// <para>Todos los montos están en la <b>moneda del documento</b> (<see cref="Moneda"/>).</para>
/// <para>Cuatro propiedades tienen un valor por defecto: <see cref="Serie"/>, <see cref="Folio"/>,
/// <see cref="TipoCambio"/> y <see cref="CfdiId"/>.</para>
/// </remarks>
/// <param name="EmpresaId">Empresa propietaria de la factura.</param>
/// <param name="EmpresaRfc">RFC de la empresa (usado en el título).</param>
/// <param name="RfcContraparte"><c>Cfdis.Rfc</c> al que se refiere la fila.</param>
/// <param name="NombreContraparte">Nombre asociado al RFC.</param>
/// <param name="Fecha">Fecha de la factura para dejarla en el reporte.</param>
/// <param name="SerieFolio">Serie y folio juntos del CFDI (el valor con el que se muestran en el reporte).</param>
/// <param name="Uuid"><c>Cfdis.Uuid</c> de la factura.</param>
/// <param name="MetodoPago">"PPD" (pago en parcialidades o diferido) o "PUE" (pago en una sola exhibición).</param>
/// <param name="FormaPago">Clave SAT de forma de pago (catálogo c_FormaPago).</param>
/// <param name="Moneda">
/// Clave SAT de moneda (catálogo c_Moneda) en la que están el <see cref="Total"/>, el <see cref="Pagado"/>
/// y el <see cref="Saldo"/> de esta factura.
/// </param>
/// <param name="Total">Monto con el que se facturó el CFDI.</param>
/// <param name="Pagado">Total pagado (aplicado) sobre este CFDI.</param>
/// <param name="Notas">Importe de notas de crédito y débito relacionadas con la factura. 0 si no hay.</param>
/// <param name="Saldo">Saldo pendiente de pago de la factura.</param>
/// <param name="Estado">Clasificación de vencimiento (<c>EstadoCuentaService.Estado*</c>).</param>
/// <param name="Dias">Días transcurridos desde la emisión del CFDI.</param>
/// <param name="SaldoInsolutoSat">
/// El saldo de la factura tal como lo declaran sus pagos ante el SAT, o <c>null</c> si no aplica.
/// </param>
/// <param name="Movimientos">
/// Detalle cronológicamente ascendente de la factura y sus pagos. Vacía en el resumen.
/// </param>
/// <param name="Serie">Serie del CFDI, o <c>null</c>.</param>
/// <param name="Folio">Folio del CFDI, o <c>null</c>.</param>
/// <param name="TipoCambio">Tipo de cambio del CFDI, o <c>null</c>.</param>
/// <param name="CfdiId"><c>Cfdis</c>.<c>Id</c> interno de la factura, o <c>0</c>.</param>
public sealed record FacturaEstadoCuenta(
    int EmpresaId,
    string EmpresaRfc,
    string RfcContraparte,
    string NombreContraparte,
    DateTime Fecha,
    string SerieFolio,
    string Uuid,
    string MetodoPago,
    string FormaPago,
    string Moneda,
    decimal Total,
    decimal Pagado,
    decimal Notas,
    decimal Saldo,
    string Estado,
    int Dias,
    decimal? SaldoInsolutoSat,
    IReadOnlyList<MovimientoEstadoCuenta> Movimientos,
    string? Serie = null,
    string? Folio = null,
    decimal? TipoCambio = null,
    int CfdiId = 0);
