using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Página de la consulta de la bitácora MCP. Trae <see cref="HaySiguiente"/> en vez de un
/// total de renglones.
/// </summary>
public sealed record PaginaBitacoraMcp(
    IReadOnlyList<RegistroBitacoraMcp> Registros,
    int Pagina,
    bool HayAnterior,
    bool HaySiguiente);
