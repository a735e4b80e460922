namespace DescargaXML.Core.Reportes;

/// <summary>Importe y cantidad de una caja.</summary>
public sealed record CajaTotal(decimal Importe, int Cantidad);

/// <summary>
/// Las cinco cajas de un sentido (emitido / recibido): Ingresos, Egresos, Nómina,
/// Traslados y Pagos.
/// </summary>
public sealed record CajasSentido(
    CajaTotal Ingresos, CajaTotal Egresos, CajaTotal Nomina, int Traslados, CajaTotal Pagos);

/// <summary>
/// Fila del neto por mes: facturas y notas emitidas y recibidas, y el neto =
/// facturas − notas (+ nómina emitida en el neto recibido si se pide).
/// </summary>
public sealed record NetoMes(
    int Mes, decimal FacturasEmitidas, decimal NotasEmitidas, decimal NominaEmitida,
    decimal FacturasRecibidas, decimal NotasRecibidas)
{
    public decimal NetoEmitidos => FacturasEmitidas - NotasEmitidas;
    /// <summary>
    /// Payroll comes from the issued side and is added only when asked: 1000 received, 200 notes
    /// and 300 payroll give 1100, or 800 without it.
    /// </summary>
    public decimal NetoRecibidos(bool incluirNomina) =>
        FacturasRecibidas - NotasRecibidas + (incluirNomina ? NominaEmitida : 0m);
}

/// <summary>IVA por mes.</summary>
public sealed record IvaMes(int Mes, decimal Trasladado, decimal AcreditableNeto, decimal Importacion = 0)
{
    public decimal Acreditable => AcreditableNeto + Importacion;
    /// <summary>
    /// Positive when transferred VAT exceeds creditable: 1600 − (1000 + 200 import) = 400.
    /// </summary>
    public decimal Diferencia => Trasladado - Acreditable;
}

/// <summary>Fila de un top de contrapartes.</summary>
public sealed record FilaTop(string? Rfc, string? Nombre, decimal Importe);

/// <summary>
/// Ranking de contrapartes: las filas y el agregado de "Otros" con lo que
/// queda fuera de ellas.
/// </summary>
public sealed record TopContrapartes(
    IReadOnlyList<FilaTop> Filas, int OtrosCantidad, decimal OtrosImporte)
{
    /// <summary>
    /// One instance shared by every caller, with no rows and zero "others".
    /// </summary>
    public static TopContrapartes Vacio { get; } = new([], 0, 0m);
}
