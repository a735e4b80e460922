using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Proyección compacta del catálogo fiscal para MCP.
/// </summary>
public sealed record RegimenMcp(
    string Clave,
    string Descripcion,
    DateOnly FechaInicio,
    DateOnly? FechaFin);

/// <summary>
/// Unlike a regime, an obligation may lack both a start date and a family.
/// </summary>
public sealed record ObligacionMcp(
    string Descripcion,
    DateOnly? FechaInicio,
    FamiliaDeclaracion? Familia);
