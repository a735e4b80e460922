namespace DescargaXML.Core.Mcp;

/// <summary>Saldos de las cuentas al corte en MCP, con paginación.</summary>
public sealed record SaldosContablesMcp(
    ResolucionBaseMcp Base,
    string Corte,
    int Total,
    IReadOnlyList<CuentaSaldoMcp> Cuentas,
    string? CursorSiguiente,
    IReadOnlyList<string> Avisos);
