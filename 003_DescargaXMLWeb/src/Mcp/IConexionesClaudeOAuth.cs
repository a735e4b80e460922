using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Conexiones OAuth de Claude: listado (por usuario o de todos) y revocación.
/// </summary>
public interface IConexionesClaudeOAuth
{
    /// <summary>
    /// A null usuarioId lists the connections of all users instead of one.
    /// </summary>
    Task<List<ConexionClaudeOAuth>> ListarAsync(int? usuarioId, CancellationToken ct);
    Task<bool> RevocarAsync(string idAutorizacion, int actorId, CancellationToken ct);
}
