using System.Threading.RateLimiting;
using DescargaXML.Core.Datos;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.AspNetCore.Authentication;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Validation;
using OpenIddict.Validation.AspNetCore;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Conexión del servidor OAuth 2.1: OpenIddict + el validador Bearer del MCP
/// + el manejador OAuth del MCP.
/// </summary>
public static class ConexionOAuth
{
    /// <summary>Esquema de autenticación del endpoint MCP.</summary>
    public const string EsquemaMcp = "McpBearer";

    /// <summary>Autorización por política para el MCP.</summary>
    public const string PoliticaMcp = "Mcp";

    /// <summary>Política del registro dinámico (DCR): límite por IP.</summary>
    public const string LimitadorRegistro = "dcr";

    /// <summary>
    /// Política de las llamadas al MCP: límite por usuario/agente, a razón de
    /// <c>Mcp:LlamadasPorMinuto</c> (por defecto
    /// <see cref="LlamadasPorMinutoPorOmision"/>) por sesión.
    /// </summary>
    public const string LimitadorLlamadasMcp = "mcp-llamadas";

    /// <summary>
    /// Llamadas por minuto que puede hacer cada usuario/agente al MCP si
    /// <c>Mcp:LlamadasPorMinuto</c> no está configurado.
    /// </summary>
    public const int LlamadasPorMinutoPorOmision = 60;

    /// <summary>Scope único del MCP.</summary>
    public const string ScopeMcp = "mcp";

    /// <summary>
    /// Registers OAuth, MCP authentication and the rate limiters. It only takes effect together
    /// with MapearOAuthMcp.
    /// </summary>
    public static IServiceCollection AgregarOAuthMcp(
        this IServiceCollection servicios, IConfiguration cfg)
    {
        // Estado de la dirección pública: expone la dirección vigente y los tokens de
        // cambio con que se recalculan las opciones sin reiniciar.
        var estado = new EstadoDireccionMcp();
        // The same instance feeds the change-token sources below, so every consumer sees the same
        // address state.
        servicios.AddSingleton(estado);
        servicios.AddSingleton<ProveedorLlavesOAuthMcp>();

        servicios.AddOpenIddict()
            .AddCore(o =>
            {
                o.UseEntityFrameworkCore().UseDbContext<AppDbContext>();
                // Clientes loopback por RFC 8252: un cliente de escritorio usa
                // `http://localhost[:puerto]/...` como redirección; el administrador propio
                // sustituye la validación por defecto de OpenIddict.
                o.ReplaceApplicationManager(typeof(AdministradorAplicacionesLoopback<>));
            })
            .AddServer(o =>
            {
                o.SetAuthorizationEndpointUris("connect/authorize")
                 .SetTokenEndpointUris("connect/token")
                 .SetRevocationEndpointUris("connect/revoke")
                 .SetConfigurationEndpointUris(
                     ".well-known/openid-configuration",
                     ".well-known/oauth-authorization-server");
                o.AllowAuthorizationCodeFlow()
                 .AllowRefreshTokenFlow();
                o.RequireProofKeyForCodeExchange();        // PKCE obligatorio (2.1)
                o.SetAccessTokenLifetime(TimeSpan.FromHours(1));
                o.SetRefreshTokenLifetime(TimeSpan.FromDays(30));
                // Rotación de refresh tokens: cada canje invalida el anterior, sin ventana de gracia.
                o.SetRefreshTokenReuseLeeway(TimeSpan.Zero);
                o.RegisterScopes(ScopeMcp);
                o.UseReferenceAccessTokens();              // revocación inmediata
                // Sólo S256: se descarta `plain` (RFC 7636).
                o.Configure(op => op.CodeChallengeMethods.Remove(OpenIddictConstants.CodeChallengeMethods.Plain));
                var incrustado = o.UseAspNetCore()
                 .EnableAuthorizationEndpointPassthrough()
                 .EnableTokenEndpointPassthrough();
                // En despliegue detrás de un terminador TLS el servidor ve HTTP aunque el
                // usuario entre por HTTPS: el "transport security required" de OpenIddict bloquea el flujo.
                if (cfg.GetValue("Mcp:PermitirOAuthSinHttps", false))
                    incrustado.DisableTransportSecurityRequirement();

                // Anunciar `registration_endpoint` sólo cuando hay dirección pública configurada.
                o.AddEventHandler<OpenIddictServerEvents.HandleConfigurationRequestContext>(b => b
                    .UseInlineHandler(ctx =>
                    {
                        var cfgM = estado.Actual;
                        // Without a public address the discovery document keeps its defaults and
                        // advertises no registration endpoint.
                        if (!cfgM.TieneDireccion) return default;
                        ctx.Metadata["registration_endpoint"] = cfgM.UrlPublica + "/connect/register";
                        ctx.Metadata["token_endpoint_auth_methods_supported"] =
                            new OpenIddictParameter(System.Text.Json.JsonSerializer.SerializeToElement(new[] { "none" }));
                        return default;
                    }));
            })
            .AddValidation(o =>
            {
                // The validation side takes its keys and issuer from the OAuth server hosted in
                // this same application.
                o.UseLocalServer();
                // Entry validation looks up the stored token and authorization on each request, so
                // a revocation takes effect on the next call.
                o.EnableAuthorizationEntryValidation();
                o.EnableTokenEntryValidation();
                o.UseAspNetCore();
            });


        // Configuración del servidor OAuth a partir de la dirección pública vigente
        // (ver ConfigurarServidorOAuthMcp).
        servicios.AddSingleton<Microsoft.Extensions.Options.IConfigureOptions<OpenIddictServerOptions>, ConfigurarServidorOAuthMcp>();

        // Configuración del recurso protegido del MCP (ver ConfigurarRecursoMcp).
        servicios.AddSingleton<Microsoft.Extensions.Options.IConfigureOptions<ModelContextProtocol.AspNetCore.Authentication.McpAuthenticationOptions>, ConfigurarRecursoMcp>();

        // Cambiar la dirección dispara los tokens: las opciones del servidor, de la
        // validación y del recurso protegido se recalculan.
        servicios.AddSingleton<Microsoft.Extensions.Options.IOptionsChangeTokenSource<OpenIddictServerOptions>>(
            new FuenteCambioMcp<OpenIddictServerOptions>(estado.TokenServidor, null));
        servicios.AddSingleton<Microsoft.Extensions.Options.IOptionsChangeTokenSource<OpenIddictValidationOptions>>(
            new FuenteCambioMcp<OpenIddictValidationOptions>(estado.TokenValidacion, null));
        // This source is named, so only that named options instance is reloaded. The two sources
        // above use null and apply to the unnamed options.
        servicios.AddSingleton<Microsoft.Extensions.Options.IOptionsChangeTokenSource<McpAuthenticationOptions>>(
            new FuenteCambioMcp<McpAuthenticationOptions>(estado.TokenRecurso, "McpAuth"));

        // El manejador Bearer del MCP responde 401 + WWW-Authenticate (no redirige a login).
        servicios.AddAuthentication()
            .AddMcp(_ => { })
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, ManejadorBearerMcp>(
                EsquemaMcp, null, _ => { });

        // Pinning the scheme means only a bearer token accepted by EsquemaMcp satisfies the
        // policy, never some other scheme.
        servicios.AddAuthorizationBuilder()
            .AddPolicy(PoliticaMcp, p => p.AddAuthenticationSchemes(EsquemaMcp).RequireAuthenticatedUser());

        // Dos ventanas: una por IP para registro (DCR) y otra por usuario/agente
        // para las llamadas al MCP, configurables sin código
        // (Mcp:RegistrosPorHora, Mcp:LlamadasPorMinuto). Rechazados responden 429.
        servicios.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Every request with no remote address shares the single "?" bucket. QueueLimit 0
            // makes excess requests fail with 429 at once instead of waiting.
            o.AddPolicy(LimitadorRegistro, ctx =>
                RateLimitPartition.GetFixedWindowLimiter(
                    ctx.Connection.RemoteIpAddress?.ToString() ?? "?",
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = cfg.GetValue("Mcp:RegistrosPorHora", 30),
                        Window = TimeSpan.FromHours(1),
                        QueueLimit = 0
                    }));
            o.AddPolicy(LimitadorLlamadasMcp, ctx =>
            {
                // Requests with a "sub" claim share one bucket per user; those without one fall
                // back to the remote IP. The "usuario:" and "ip:" prefixes keep the two kinds of
                // key from colliding.
                var sujeto = ctx.User.FindFirst("sub")?.Value;
                var clave = sujeto is not null
                    ? "usuario:" + sujeto
                    : "ip:" + (ctx.Connection.RemoteIpAddress?.ToString() ?? "?");
                return RateLimitPartition.GetFixedWindowLimiter(clave, _ =>
                    new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = cfg.GetValue("Mcp:LlamadasPorMinuto", LlamadasPorMinutoPorOmision),
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0
                    });
            });
        });

        return servicios;
    }

    /// <summary>
    /// Maps the OAuth endpoints and /mcp. Authorization, token and registration stay anonymous, and
    /// registration is limited per IP.
    /// </summary>
    public static void MapearOAuthMcp(this IEndpointRouteBuilder rutas)
    {
        // GET y POST de autorización se sirven en el mismo endpoint.
        rutas.MapMethods("/connect/authorize", new[] { HttpMethods.Get, HttpMethods.Post },
            AutorizacionMcp.AutorizarAsync).AllowAnonymous();
        // The token endpoint is anonymous to ASP.NET authorization. OpenIddict authenticates the
        // exchange itself through the code and verifier or the refresh token.
        rutas.MapPost("/connect/token", AutorizacionMcp.CanjearAsync).AllowAnonymous();
        rutas.MapPost("/connect/register", RegistroClientesMcp.RegistrarAsync)
            .AllowAnonymous()
            .RequireRateLimiting(LimitadorRegistro);
        rutas.MapMcp("/mcp")
            .RequireAuthorization(PoliticaMcp)
            .RequireRateLimiting(LimitadorLlamadasMcp);

        // GET/DELETE/HEAD sobre el MCP responden 405.
        rutas.MapMethods("/mcp", new[] { HttpMethods.Get, HttpMethods.Delete, HttpMethods.Head },
                () => Results.StatusCode(StatusCodes.Status405MethodNotAllowed))
            .RequireAuthorization(PoliticaMcp);
    }
}
