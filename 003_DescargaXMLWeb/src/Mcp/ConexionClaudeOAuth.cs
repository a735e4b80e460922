/*
 * Record for one OAuth authorization of an MCP client, as listed.
 */
using DescargaXML.Core.Mcp;

namespace DescargaXML.Web.Mcp;

public sealed record ConexionClaudeOAuth(
    string Id,
    int UsuarioId,
    string NombreUsuario,
    string Cliente,
    DateTime? AutorizadaUtc,
    Plataforma? Plataforma = null);
