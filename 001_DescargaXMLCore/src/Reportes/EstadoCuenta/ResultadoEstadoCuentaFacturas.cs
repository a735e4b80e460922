namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>
/// Filtros del reporte "Estado de cuenta de facturas".
/// </summary>
public sealed record FiltroEstadoCuentaFacturas(
    IReadOnlyList<int> EmpresaIds,
    DateTime Desde,
    DateTime Hasta,
    SeleccionLista Contrapartes,
    bool SoloConSaldo,
    bool ConsiderarNotas);

/// <summary>
/// Totales de la sección "Total": una fila por moneda con el
/// conteo de documentos y la suma del total y del saldo. No se
/// convierten monedas, así que cada una es su propia fila.
/// </summary>
public sealed record TotalPorMoneda(
    string Moneda, int Facturas, decimal Total, decimal Saldo);

/// <summary>Una de las dos mitades del reporte (emitidas / recibidas).</summary>
public sealed record SeccionEstadoCuenta(
    IReadOnlyList<FacturaEstadoCuenta> Facturas,
    IReadOnlyList<TotalPorMoneda> Totales)
{
    /// <summary>
    /// Estado de cuenta de los pagos de otros periodos del lado
    /// correspondiente. Por omisión, vacío.
    /// </summary>
    public SeccionPagosOtrosPeriodos PagosOtrosPeriodos { get; init; }
        = SeccionPagosOtrosPeriodos.Vacia;
}

/// <summary>
/// Resultado completo: emitidas y recibidas, cada una con sus pagos de
/// otros periodos, en un único documento.
/// </summary>
public sealed record ResultadoEstadoCuentaFacturas(
    SeccionEstadoCuenta Emitidas,
    SeccionEstadoCuenta Recibidas)
{
    /// <summary>
    /// ¿Hay algo que mostrar?
    /// </summary>
    public bool HayDatos =>
        Emitidas.Facturas.Count + Recibidas.Facturas.Count
        + Emitidas.PagosOtrosPeriodos.Pagos.Count
        + Recibidas.PagosOtrosPeriodos.Pagos.Count > 0;
}
