namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un movimiento de estado de cuenta, ya leído y llevado a decimales: una fecha, una
/// descripción, su sentido (abono o cargo) y su importe.
/// </summary>
/// <param name="Fecha">La fecha del movimiento.</param>
/// <param name="Descripcion">La descripción del renglón del estado de cuenta.</param>
/// <param name="Sentido">Si el movimiento es un abono o un cargo a la cuenta.</param>
/// <param name="Importe">El importe del movimiento en pesos.</param>
/// <param name="Saldo">
/// El saldo de la cuenta después de este movimiento; puede no venir en el renglón.
/// </param>
public sealed record MovimientoEstadoCuenta(
    DateOnly Fecha, string Descripcion, SentidoMovimientoBanco Sentido, decimal Importe, decimal? Saldo);

/// <summary>
/// El estado de cuenta de una cuenta, ya leído de sus archivos: los movimientos de un periodo
/// con los saldos al inicio y al final, antes de clasificar cada movimiento.
/// </summary>
/// <param name="CodigoCuenta">
/// Con qué cuenta se cruza este estado de cuenta.
/// </param>
/// <param name="Anio">El año del estado de cuenta.</param>
/// <param name="Mes">El mes del estado de cuenta, de 1 a 12.</param>
/// <param name="SaldoInicial">
/// El saldo de la cuenta al inicio del periodo, antes del primer movimiento.
/// </param>
/// <param name="SaldoFinal">
/// El saldo de la cuenta al cierre del periodo.
/// </param>
/// <param name="Movimientos">
/// Los movimientos del periodo, en el orden en que aparecen.
/// </param>
public sealed record EstadoCuentaExtraido(
    string CodigoCuenta,
    int Anio,
    int Mes,
    decimal SaldoInicial,
    decimal SaldoFinal,
    IReadOnlyList<MovimientoEstadoCuenta> Movimientos);

/// <summary>
/// El resultado de pasar el estado de cuenta por el cuadre: los movimientos suman el cambio de
/// saldo entre el inicio y el fin del periodo, y cada movimiento está fechado dentro del periodo.
/// </summary>
/// <param name="Valido">
/// Cierto si el estado cuadra: ningún hallazgo contra él.
/// </param>
/// <param name="Errores">
/// Los hallazgos que impiden confiar en el estado de cuenta, cada uno redactado para que el
/// mensaje se muestre como esté; vacía si el estado cuadra.
/// </param>
/// <param name="Abonos">La suma de los movimientos de abono, en pesos.</param>
/// <param name="Cargos">La suma de los movimientos de cargo, en pesos.</param>
/// <param name="Diferencia">
/// Lo que falta o sobra para cuadrar: el saldo final menos (el saldo inicial más abonos menos
/// cargos). Cero cuando el periodo cuadra; negativa si faltan cargos, positiva si faltan abonos.
/// </param>
/// <param name="PrimerRenglonQueNoCuadra">
/// El número de renglón (desde 1) donde empieza a no calzar el saldo corrido contra el saldo que
/// trae el estado de cuenta, o <c>null</c> si no hubo cortes. Da la pista para decir dónde falta
/// el movimiento.
/// </param>
public sealed record ResultadoValidacionEstadoCuenta(
    bool Valido,
    IReadOnlyList<string> Errores,
    decimal Abonos,
    decimal Cargos,
    decimal Diferencia,
    int? PrimerRenglonQueNoCuadra);
