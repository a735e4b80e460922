/*
 * Immutable records carrying a reconciliation outcome: validation and matching results, optional
 * identifier, nested balance with its difference breakdown, warnings and rejection reason.
 */
using System.Text.Json;

namespace DescargaXML.Core.Contabilizacion;

public sealed record ResultadoServicioConciliacion(
    string Base,
    string CodigoCuenta,
    string Moneda,
    ResultadoValidacionEstadoCuenta Validacion,
    ResultadoConciliacion Conciliacion,
    int? ConciliacionId,
    SaldoConciliacion Saldo,
    IReadOnlyList<string> Avisos,
    string MotivoRechazo);

/// <summary>
/// Book balance and difference are nullable, while the bank closing balance is always present.
/// </summary>
public sealed record SaldoConciliacion(
    decimal? SaldoContable,
    decimal SaldoFinalBanco,
    decimal? Diferencia,
    ExplicacionDiferencia Explicacion);

public sealed record ExplicacionDiferencia(
    decimal SumaAbonosSinSoporte,
    decimal SumaCargosSinSoporte,
    decimal SumaPagosSinMovimientoAbono,
    decimal SumaPagosSinMovimientoCargo);
