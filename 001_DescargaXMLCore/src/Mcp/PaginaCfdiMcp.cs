using DescargaXML.Core.Dominio;
namespace DescargaXML.Core.Mcp;

/// <summary>
/// Pagina de cfdi mcp.
/// </summary>
public sealed record PaginaCfdiMcp(int EmpresaId, int Total, int Tamano, bool HayMas, string? CursorSiguiente, IReadOnlyList<CfdiMcp> Cfdis, IReadOnlyList<string> Avisos);
