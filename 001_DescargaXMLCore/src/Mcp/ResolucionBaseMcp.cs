using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Mcp;

/// <summary>La contabilidad elegida para una consulta MCP, o por qué no se pudo elegir.</summary>
public sealed record ResolucionBaseMcp(
    string? Alias,
    EstadoEstadosFinancieros Estado,
    string Mensaje,
    IReadOnlyList<BaseParaElegir> BasesParaElegir,
    IReadOnlyList<AvisoEstados> Avisos)
{
    public bool Ok => Estado == EstadoEstadosFinancieros.Ok;
}
