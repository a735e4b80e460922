using DescargaXML.Core.Declaraciones;

namespace DescargaXML.Core.Mcp;

// Resultados estructurados (data) devueltos por las herramientas MCP.

public sealed record DeclaracionesMcp(IReadOnlyList<DetalleCelda> Periodos, int Total, bool Recortado);
