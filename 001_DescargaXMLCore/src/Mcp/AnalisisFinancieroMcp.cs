namespace DescargaXML.Core.Mcp;

/// <summary>Filtro de saldos del contrato MCP.</summary>
public sealed record FiltroSaldosMcp(
    IReadOnlyList<string>? Cuentas,
    string? RangoDesde,
    string? RangoHasta,
    string? Agrupador);

/// <summary>Resultado de movimientos de una cuenta en MCP, con paginación.</summary>
public sealed record MovimientosCuentaMcp(
    ResolucionBaseMcp Base,
    string? Codigo,
    string? Nombre,
    int Total,
    IReadOnlyList<MovimientoCuentaAnalisisMcp> Movimientos,
    string? CursorSiguiente,
    string Mensaje);
