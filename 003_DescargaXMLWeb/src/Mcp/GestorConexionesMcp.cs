/*
 * Lists the MCP clients' OAuth authorizations that are still usable and revokes one on request,
 * using the OpenIddict authorization, application and token managers together with the user table.
 * Listing reads the authorizations, either all of them or only those whose subject is the given
 * user, and keeps the valid, permanent ones whose subject is a numeric user id. Each kept
 * authorization is enriched with the user's name, the application's display name and its platform.
 * Revocation requires the actor to be the owner or an active admin before it revokes the
 * authorization and then its tokens.
 */
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Mcp;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Lista y revoca las autorizaciones OAuth de los clientes MCP.
/// </summary>
public sealed class GestorConexionesMcp : IConexionesClaudeOAuth
{
    private readonly IOpenIddictAuthorizationManager autorizaciones;
    private readonly IOpenIddictApplicationManager aplicaciones;
    private readonly IOpenIddictTokenManager tokens;
    private readonly AppDbContext db;

    public GestorConexionesMcp(IOpenIddictAuthorizationManager autorizaciones,
        IOpenIddictApplicationManager aplicaciones, IOpenIddictTokenManager tokens, AppDbContext db)
    {
        this.autorizaciones = autorizaciones;
        this.aplicaciones = aplicaciones;
        this.tokens = tokens;
        this.db = db;
    }

    public async Task<List<ConexionClaudeOAuth>> ListarAsync(int? usuarioId, CancellationToken ct)
    {
        List<object> origen = [];
        // A null usuarioId lists every user's authorizations; otherwise the subject is matched
        // against the id as decimal text, so 15 becomes "15".
        var flujo = usuarioId is null
            ? autorizaciones.ListAsync(cancellationToken: ct)
            : autorizaciones.FindBySubjectAsync(usuarioId.Value.ToString(), ct);
        await foreach (var a in flujo.WithCancellation(ct))
            origen.Add(a);

        var resultado = new List<ConexionClaudeOAuth>();
        foreach (var autorizacion in origen)
        {
            // Only authorizations that are both valid and permanent are listed; any other status
            // or type is skipped.
            if (!await autorizaciones.HasStatusAsync(autorizacion, OpenIddictConstants.Statuses.Valid, ct))
                continue;
            if (!await autorizaciones.HasTypeAsync(autorizacion, OpenIddictConstants.AuthorizationTypes.Permanent, ct))
                continue;

            var sujeto = await autorizaciones.GetSubjectAsync(autorizacion, ct);
            // Subjects that are not integers, such as an empty one, are dropped because the row
            // needs a numeric UsuarioId.
            if (!int.TryParse(sujeto, out var uid)) continue;

            var nombre = await db.Usuarios.AsNoTracking()
                             .Where(u => u.Id == uid).Select(u => u.NombreUsuario).FirstOrDefaultAsync(ct)
                         ?? "";

            var cliente = "Aplicación sin nombre";
            Plataforma? plataforma = null;
            var appId = await autorizaciones.GetApplicationIdAsync(autorizacion, ct);
            if (appId is not null && await aplicaciones.FindByIdAsync(appId, ct) is { } app)
            {
                cliente = await aplicaciones.GetDisplayNameAsync(app, ct) ?? cliente;
                plataforma = await PlataformasMcp.DeClienteAsync(aplicaciones, app, ct);
            }

            var id = await autorizaciones.GetIdAsync(autorizacion, ct) ?? "";
            resultado.Add(new ConexionClaudeOAuth(id, uid, nombre, cliente,
                (await autorizaciones.GetCreationDateAsync(autorizacion, ct))?.UtcDateTime, plataforma));
        }
        // Newest first; with the default nullable comparison, entries without a creation date sort
        // last.
        return resultado.OrderByDescending(c => c.AutorizadaUtc).ToList();
    }

    /// <summary>
    /// Revoca la autorización y sus tokens, siempre que la autorización pertenezca al autor o que
    /// el autor sea un administrador activo.
    /// </summary>
    public async Task<bool> RevocarAsync(string idAutorizacion, int actorId, CancellationToken ct)
    {
        var autorizacion = await autorizaciones.FindByIdAsync(idAutorizacion, ct);
        if (autorizacion is null) return false;

        var sujeto = await autorizaciones.GetSubjectAsync(autorizacion, ct);
        // An actor who is not the subject passes only as an active Admin; otherwise nothing is
        // revoked and false is returned, the same answer as for an unknown id.
        if (sujeto != actorId.ToString())
        {
            var esAdmin = await db.Usuarios.AnyAsync(
                u => u.Id == actorId && u.Activo && u.Rol == DescargaXML.Core.Dominio.RolUsuario.Admin, ct);
            if (!esAdmin) return false;
        }

        // The authorization is revoked first, then the tokens issued under its id.
        await autorizaciones.TryRevokeAsync(autorizacion, ct);
        await tokens.RevokeByAuthorizationIdAsync(idAutorizacion, ct);
        return true;
    }
}
