namespace DescargaXML.Core.Mcp;

/// <summary>
/// Filtros de la consulta de la bitácora del MCP: los nullable ausentes equivalen a "(Todos)", y
/// <see cref="Pagina"/> es base 1.
/// </summary>
public sealed record FiltroBitacoraMcp(DateOnly Desde, DateOnly Hasta, string? Resultado, string? Usuario, int Pagina,
    Plataforma? Plataforma = null);
