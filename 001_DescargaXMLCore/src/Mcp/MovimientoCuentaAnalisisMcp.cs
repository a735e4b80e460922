namespace DescargaXML.Core.Mcp;

/// <summary>Un movimiento de una cuenta, con su póliza, para MCP.</summary>
public sealed record MovimientoCuentaAnalisisMcp(
    string Poliza,
    DateTime? Fecha,
    string Periodo,
    bool EsCargo,
    decimal Importe,
    string Concepto,
    string ConceptoPoliza,
    string Referencia);
