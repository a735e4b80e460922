/*
 * Immutable records for one report section: a list of PagoOtroPeriodo rows, each carrying its own
 * FacturaDePago list, plus TotalPagosPorMoneda totals keyed by a Moneda string.
 */
using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>
/// Every non-string field is nullable, so code reading these rows must handle missing values.
/// </summary>
public sealed record FacturaDePago(
    string Uuid,
    int? CfdiId,
    string SerieFolio,
    DateTime? FechaEmision,
    string Marca,
    int? Parcialidad,
    decimal? Importe,
    string Moneda,
    decimal? SaldoAnterior,
    decimal? SaldoInsoluto);

public sealed record PagoOtroPeriodo(
    int EmpresaId,
    string EmpresaRfc,
    int CfdiId,
    string Uuid,
    string SerieFolio,
    DateTime FechaPago,
    string RfcContraparte,
    string NombreContraparte,
    string FormaPago,
    string Moneda,
    decimal? Importe,
    int FacturasDelPeriodo,
    IReadOnlyList<FacturaDePago> Facturas);

public sealed record TotalPagosPorMoneda(
    string Moneda,
    int Pagos,
    decimal Importe);

public sealed record SeccionPagosOtrosPeriodos(
    IReadOnlyList<PagoOtroPeriodo> Pagos,
    IReadOnlyList<TotalPagosPorMoneda> Totales)
{
    /// <summary>
    /// One shared instance built on empty arrays, for a section with no rows; the arrays are
    /// fixed-size and cannot be added to.
    /// </summary>
    public static SeccionPagosOtrosPeriodos Vacia { get; } = new(Array.Empty<PagoOtroPeriodo>(), Array.Empty<TotalPagosPorMoneda>());
}
