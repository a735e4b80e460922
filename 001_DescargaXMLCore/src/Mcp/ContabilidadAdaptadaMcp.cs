namespace DescargaXML.Core.Mcp;

/// <summary>
/// Account with its balances and movements for the cross-check. SaldoFinal is stored as given and
/// never derived here. Record equality compares Movimientos by list reference, not by contents.
/// </summary>
public sealed record CuentaCruceMcp(
    string Base,
    string Codigo,
    string Nombre,
    string Grupo,
    string Lado,
    bool MonedaExtranjera,
    bool Baja,
    decimal SaldoInicial,
    decimal Cargos,
    decimal Abonos,
    decimal SaldoFinal,
    bool SaldosSinCuadrar,
    bool SaldosCalculados,
    IReadOnlyList<MovimientoCuentaMcp> Movimientos);

/// <summary>
/// Movimiento contable de una póliza que no trae UUID capturado.
/// </summary>
public sealed record MovimientoSinUuidMcp(
    string Base,
    string Codigo,
    string Nombre,
    string Grupo,
    string Lado,
    string Poliza,
    DateTime? Fecha,
    string Periodo,
    bool EsCargo,
    decimal Importe,
    string Concepto,
    string ConceptoPoliza,
    string? Referencia,
    bool TocaBanco);

/// <summary>
/// Encabezado de una póliza adaptada para el cruce.
/// </summary>
public sealed record PolizaCruceMcp(
    string Base,
    string Poliza,
    DateTime? Fecha,
    string Periodo,
    bool TocaBanco);
