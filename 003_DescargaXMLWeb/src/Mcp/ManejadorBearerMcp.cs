using System.Security.Claims;
using System.Text.Encodings.Web;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Acepta indistintamente dos tipos de token en <c>Authorization: Bearer</c>: el interactivo
/// (el JWT de OpenIddict) o el personal (prefijo cak_). Los distingue por el prefijo del token,
/// no con dos esquemas.
/// </summary>
public sealed class ManejadorBearerMcp : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly EstadoDireccionMcp _estado;

    public ManejadorBearerMcp(
        IOptionsMonitor<AuthenticationSchemeOptions> opciones,
        ILoggerFactory logger,
        UrlEncoder codificador,
        EstadoDireccionMcp estado)
        : base(opciones, logger, codificador) =>
        _estado = estado;

    /// <summary>
    /// Claim que registra por dónde entró la llamada: token interactivo o token personal.
    /// </summary>
    public const string ClaimEntrada = "mcp_entrada";

    private string? Bearer()
    {
        var valor = Request.Headers.Authorization.ToString();
        const string esquema = "Bearer ";
        // Matching "Bearer " ignores case. A missing header reads as an empty string, so it yields
        // null and the call takes the interactive path.
        if (!valor.StartsWith(esquema, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Surrounding spaces are trimmed so the "cak_" prefix check and the hash see the bare
        // token.
        return valor[esquema.Length..].Trim();
    }

    private static bool EsPersonal(string? bearer) =>
        // Miramos el prefijo y elegimos un verificador o el otro.
        bearer is not null && bearer.StartsWith("cak_", StringComparison.Ordinal);

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var bearer = Bearer();

        // Personal tokens are checked before the public-address test, so they still authenticate
        // when no public URL is set.
        if (EsPersonal(bearer))
        {
            return await AutenticarPersonalAsync(bearer!);
        }

        if (!_estado.Actual.TieneDireccion)
        {
            // Sin URL pública el esquema no da resultado y la petición pasa al challenge.
            return AuthenticateResult.NoResult();
        }

        // Delegación a OpenIddict.Validation.AspNetCore.
        var resultado = await Context.AuthenticateAsync("OpenIddict.Validation.AspNetCore");
        if (!resultado.Succeeded || resultado.Principal is null)
        {
            return resultado;
        }

        // El audience del token debe ser la URL canónica /mcp.
        var audiencias = resultado.Principal.GetAudiences();
        if (!audiencias.Contains(_estado.Actual.UrlMcp, StringComparer.Ordinal))
        {
            return AuthenticateResult.Fail("Token no válido.");
        }

        return Aceptar(resultado.Principal, EntradaMcp.OAuth);
    }

    /// <summary>
    /// Verifica un token personal: su forma, su huella, que esté vigente y sin revocar y que el
    /// usuario siga activo. Solo se admite desde la red local.
    /// </summary>
    private async Task<AuthenticateResult> AutenticarPersonalAsync(string bearer)
    {
        var descartar = AuthenticateResult.Fail("Token no válido.");

        // Format and local-network checks come before any database access. Both failures return
        // the same generic message.
        if (!ServicioTokensPersonalesMcp.TieneFormaValida(bearer) ||
            !RedLocal.Es(Context.Connection.RemoteIpAddress))
        {
            return descartar;
        }

        var db = Context.RequestServices.GetRequiredService<AppDbContext>();
        var reloj = Context.RequestServices.GetRequiredService<TimeProvider>();
        var ahora = reloj.GetUtcNow().UtcDateTime;
        // Only the hash is looked up; the raw token never reaches the query.
        var huella = ServicioTokensPersonalesMcp.Huella(bearer);

        // One query enforces that the token is not revoked, expires strictly after now, and
        // belongs to an active user. A miss on any of these gives the same failure.
        var fila = await db.TokensPersonalesMcp
            .AsNoTracking()
            .Where(t => t.HuellaSha256 == huella &&
                        t.RevocadoUtc == null &&
                        t.VenceUtc > ahora &&
                        t.Usuario.Activo)
            .Select(t => new { t.Id, t.UsuarioId, t.Usuario.NombreUsuario, t.UltimoUsoUtc })
            .FirstOrDefaultAsync(Context.RequestAborted);

        if (fila is null)
        {
            return descartar;
        }

        // This writes at most once per interval. Uses at 10:00:00 and 10:00:30 write once; a use
        // at 10:01:00 writes again. The write bypasses change tracking.
        if (fila.UltimoUsoUtc is null || ahora - fila.UltimoUsoUtc >= IntervaloUltimoUso)
        {
            await db.TokensPersonalesMcp
                .Where(t => t.Id == fila.Id)
                .ExecuteUpdateAsync(
                    s => s.SetProperty(t => t.UltimoUsoUtc, ahora),
                    Context.RequestAborted);
        }

        // Setting "name" and "role" as the claim types makes Identity.Name read the "name" claim
        // added below.
        var identidad = new ClaimsIdentity(Scheme.Name, "name", "role");
        identidad.AddClaim(new Claim("sub", fila.UsuarioId.ToString()));
        identidad.AddClaim(new Claim("name", fila.NombreUsuario));
        identidad.AddClaim(new Claim("plataforma", Plataforma.Local.ToString()));

        return Aceptar(new ClaimsPrincipal(identidad), EntradaMcp.TokenPersonal);
    }

    /// <summary>
    /// Deja constancia de por dónde entró la llamada, con un claim en una identidad aparte.
    /// </summary>
    private AuthenticateResult Aceptar(ClaimsPrincipal principal, EntradaMcp entrada)
    {
        // A new principal is built so that adding the entry identity does not change the identity
        // list of the principal passed in.
        var copia = new ClaimsPrincipal(principal.Identities);
        copia.AddIdentity(new ClaimsIdentity(
            [new Claim(ClaimEntrada, entrada.ToString())],
            Scheme.Name));
        return AuthenticateResult.Success(new AuthenticationTicket(copia, Scheme.Name));
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties propiedades)
    {
        // Sin URL pública, o con un token personal inválido, el cliente recibe un 401 con un
        // Bearer a secas en el WWW-Authenticate.
        if (!_estado.Actual.TieneDireccion || EsPersonal(Bearer()))
        {
            // This answers directly instead of delegating to "McpAuth", and ends the challenge
            // here.
            Response.StatusCode = StatusCodes.Status401Unauthorized;
            Response.Headers.WWWAuthenticate = "Bearer";
            return;
        }

        await Context.ChallengeAsync("McpAuth", propiedades);
    }

    /// <summary>
    /// A lo sumo una escritura del último uso por token en este intervalo.
    /// </summary>
    public static readonly TimeSpan IntervaloUltimoUso = TimeSpan.FromMinutes(1);
}
