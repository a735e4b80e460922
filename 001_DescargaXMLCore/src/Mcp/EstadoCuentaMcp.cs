/*
 * Plain records that shape a statement section for output: invoice rows, payment rows and their
 * per-currency totals, with the rows wrapped in RenglonesMcp.
 */
using DescargaXML.Core.Reportes.EstadoCuenta;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Holds values only; nothing here derives Saldo from Total, Pagado or Notas.
/// </summary>
public sealed record FacturaEstadoMcp(
    string Uuid,
    DateTime Fecha,
    string SerieFolio,
    string RfcContraparte,
    string NombreContraparte,
    string Moneda,
    decimal Total,
    decimal Pagado,
    decimal Notas,
    decimal Saldo,
    string Estado,
    int Dias);

/// <summary>
/// Importe is nullable, so a payment row may carry no amount.
/// </summary>
public sealed record PagoOtroPeriodoMcp(
    string Uuid,
    DateTime FechaPago,
    string SerieFolio,
    string RfcContraparte,
    string Moneda,
    decimal? Importe,
    int FacturasDelPeriodo);

/// <summary>Una sección (CXC o CXP).</summary>
public sealed record SeccionEstadoMcp(
    IReadOnlyList<TotalPorMoneda> Totales,
    RenglonesMcp<FacturaEstadoMcp> Facturas,
    IReadOnlyList<TotalPagosPorMoneda> TotalesPagosOtrosPeriodos,
    RenglonesMcp<PagoOtroPeriodoMcp> PagosOtrosPeriodos);
