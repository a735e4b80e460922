using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Licencias;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore.Models;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Registro dinámico de clientes de IA (OAuth 2.0 Dynamic Client Registration,
/// RFC 7591). El endpoint <c>/mcp/registro</c> queda fuera de <c>RequireMcp</c>:
/// un cliente debe poder registrarse antes de llevar token alguno.
/// </summary>
/// <remarks>
/// <para>
/// Como la ruta no pasa por <c>RequireMcp</c>, aplica a mano lo mismo: la
/// función en pie y la conexión con IA disponible o en prueba.
/// </para>
/// <para>
/// Cada <c>redirect_uri</c> ha de ser de una plataforma reconocida, todas de
/// la misma, y esa plataforma ha de estar permitida. Solo se registran
/// clientes públicos con PKCE.
/// </para>
/// </remarks>
public static class RegistroClientesMcp
{
    /// <summary>Registros admitidos por origen y hora.</summary>
    public const int RegistrosPorHoraPorOmision = 30;

    /// <summary>
    /// Clientes registrados que se admiten a la vez.
    /// </summary>
    public const int MaximoClientes = 1000;

    /// <summary>
    /// Días sin uso para borrar un cliente.
    /// </summary>
    public const int DiasSinUso = 30;

    /// <summary>
    /// Horas tras el registro en que se borra un cliente que nunca llegó a
    /// autorizarse ni a usar un token.
    /// </summary>
    public const int HorasSinAutorizar = 24;

    /// <summary>
    /// Propiedad con la que cada cliente guarda el instante en que se
    /// registró. Solo se limpian los clientes que la
    /// llevan, es decir, los que registró esta ruta.
    /// </summary>
    public const string PropiedadCreado = "creado_utc";

    /// <summary>
    /// Redirecciones que admite un registro.
    /// </summary>
    public const int TopeRedirecciones = 10;

    public static async Task<IResult> RegistrarAsync(
        HttpContext ctx, IOpenIddictApplicationManager apps, AppDbContext db,
        EstadoDireccionMcp estado, IEstadoLicencia licencia, TimeProvider reloj,
        ServicioConfiguracionMcp configuracion)
    {
        // La función debe estar en pie. La ruta queda
        // fuera de RequireMcp -un cliente que registra no trae token- de
        // modo que aquí ha de aplicarse a mano, con la misma forma de
        // denegación: la respuesta es la de un destino sin función, sin
        // rastro de que exista.
        var direccion = estado.Actual;
        if (!direccion.TieneDireccion)
            return Results.NotFound();
        // Y la conexión con IA ha de estar disponible o en prueba;
        // si no, access_denied.
        if (await AutorizacionMcp.MotivoNoDisponibleAsync(estado, licencia,
            ctx.RequestAborted) is not null)
            return Results.Json(new
            {
                error = OpenIddictConstants.Errors.AccessDenied,
                error_description = "La conexión con IA no está disponible. Consulta con tu administrador.",
            }, statusCode: StatusCodes.Status403Forbidden);

        // El cuerpo son unos pocos campos cortos; lo que pasa de un tope modesto
        // no es un cliente.
        var topeCuerpo = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // This has to happen before the body is read. Once the feature is read-only the 16 KiB cap
        // is not applied and a larger body is read in full.
        if (topeCuerpo is { IsReadOnly: false })
            topeCuerpo.MaxRequestBodySize = 16384;
        // The content type is checked before any body is read.
        if (!ctx.Request.HasJsonContentType())
            return ErrorRegistro("invalid_client_metadata",
                "El cuerpo debe ser application/json.");

        JsonElement raiz;
        try
        {
            var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
            raiz = doc.RootElement;
        }
        catch (Exception ex) when (ex is JsonException or BadHttpRequestException)
        {
            // Un cuerpo por encima del tope llega transmitido y se rechaza al
            // leerlo, de modo que su excepción no es un JsonException sino la de
            // tamaño. Ha de dar lo mismo que un cuerpo que simplemente no es
            // JSON: en los dos casos no hay registro.
            return ErrorRegistro("invalid_client_metadata", "El cuerpo no es JSON.");
        }
        // Valid JSON that is an array or a scalar is still rejected.
        if (raiz.ValueKind != JsonValueKind.Object)
            return ErrorRegistro("invalid_client_metadata", "Se esperaba un objeto JSON.");

        // Cada redirección ha de ser de una plataforma
        // reconocida; redirecciones de varias plataformas son
        // invalid_redirect_uri.
        var redirecciones = Lista(raiz, "redirect_uris");
        // Too few or too many redirects are logged with the count before rejecting.
        if (redirecciones.Count == 0 || redirecciones.Count > TopeRedirecciones)
        {
            await RegistrarRechazoRedireccionAsync(db, reloj,
                $"{(redirecciones.Count == 0 ? "sin redirecciones" : $"{redirecciones.Count} redirecciones (máximo {TopeRedirecciones})")}",
                ctx.Connection.RemoteIpAddress, ctx.RequestAborted);
            return ErrorRegistro("invalid_redirect_uri",
                $"Indica de 1 a {TopeRedirecciones} redirect_uris.");
        }

        // Unknown redirects are checked before the platform mix. Only the first unknown one is
        // logged, and only by host and first path segment.
        var desconocida = redirecciones.FirstOrDefault(r => PlataformasMcp.Clasificar(r) is null);
        if (desconocida is not null)
        {
            await RegistrarRechazoRedireccionAsync(db, reloj,
                $"redirección no permitida ({DescribirRedireccion(desconocida)})",
                ctx.Connection.RemoteIpAddress, ctx.RequestAborted);
            return ErrorRegistro("invalid_redirect_uri",
                "Redirección no permitida.");
        }
        // This runs only once every redirect is recognized. A null platform here means the list
        // mixes platforms.
        if (PlataformasMcp.DeRedirecciones(redirecciones) is not { } plataforma)
        {
            await RegistrarRechazoRedireccionAsync(db, reloj, "redirecciones de más de una plataforma",
                ctx.Connection.RemoteIpAddress, ctx.RequestAborted);
            return ErrorRegistro("invalid_redirect_uri",
                "Todas las redirecciones deben ser de una sola plataforma.");
        }

        var grantTypes = Lista(raiz, "grant_types");
        // A missing, empty or all-non-string grant_types is treated as authorization_code alone.
        // The response echoes this defaulted list.
        if (grantTypes.Count == 0) grantTypes = ["authorization_code"];
        if (grantTypes.Any(g => g != OpenIddictConstants.GrantTypes.AuthorizationCode
                                && g != OpenIddictConstants.GrantTypes.RefreshToken))
            return ErrorRegistro("invalid_client_metadata",
                "grant_types no admitido.");

        // Lo único que se admite es el código.
        if (Lista(raiz, "response_types").Any(r => r != OpenIddictConstants.ResponseTypes.Code))
            return ErrorRegistro("invalid_client_metadata",
                "response_types no admitido.");

        // If the method is absent or not a string, it counts as "none". Any other string is
        // rejected.
        var autenticacion = raiz.TryGetProperty("token_endpoint_auth_method", out var a)
                            && a.ValueKind == JsonValueKind.String
            ? a.GetString() : "none";
        if (autenticacion != "none")
            return ErrorRegistro("invalid_client_metadata",
                "Solo se admiten clientes públicos (none).");

        // Del nombre se quitan los caracteres de control y se recorta; solo
        // cuando no queda nada se le pone uno.
        var nombre = raiz.TryGetProperty("client_name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString() ?? "" : "";
        // Control characters are removed before trimming, so a name made only of them becomes
        // empty and falls back to the default.
        nombre = new string(nombre.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (nombre.Length > 100)
            nombre = nombre[..100];
        // The default applies only when nothing is left after cleaning and trimming.
        if (nombre.Length == 0) nombre = "Cliente MCP";

        // La plataforma del cliente ha de estar permitida.
        if (!await configuracion.PlataformaPermitidaAsync(plataforma, ctx.RequestAborted))
        {
            await RegistrarRechazoPlataformaAsync(db, reloj, plataforma, nombre,
                ctx.Connection.RemoteIpAddress, ctx.RequestAborted);
            return Results.Json(new
            {
                error = OpenIddictConstants.Errors.AccessDenied,
                error_description = PlataformasMcp.MotivoApagada(plataforma),
            }, statusCode: StatusCodes.Status403Forbidden);
        }

        // A single clock reading drives the cleanup cutoffs, the stored stamp and
        // client_id_issued_at, so all three agree.
        var ahora = reloj.GetUtcNow().UtcDateTime;
        // Cleanup runs before the count so that slots freed by stale clients count toward the cap.
        // It scans every application on each registration.
        await LimpiarSinUsoAsync(db, apps, ahora, ctx.RequestAborted);

        // Tope de clientes registrados a la vez.
        if (await apps.CountAsync(ctx.RequestAborted) >= MaximoClientes)
            return Results.Json(new
            {
                error = OpenIddictConstants.Errors.TemporarilyUnavailable,
                error_description = "Demasiados clientes registrados.",
            }, statusCode: StatusCodes.Status503ServiceUnavailable);

        // 16 random bytes give 128 bits, which base64url without padding turns into a 22-character
        // client_id.
        var clientId = WebEncoders.Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = clientId,
            ClientType = OpenIddictConstants.ClientTypes.Public,
            ConsentType = OpenIddictConstants.ConsentTypes.Explicit,
            DisplayName = nombre,
            // ept:revocation: el cliente puede revocar su acceso.
            // scp:offline_access: sin ella el proveedor no emite refresh token.
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.Endpoints.Revocation,
                OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
                OpenIddictConstants.Permissions.Prefixes.Scope + "mcp",
                OpenIddictConstants.Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.OfflineAccess,
                "rsrc:" + direccion.UrlMcp,
            },
            Requirements = { OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange },
        };
        // The stamp is a round-trip "O" string of a UTC instant, ending in Z. Cleanup parses it
        // back with RoundtripKind, so a different format would make the client permanent.
        descriptor.Properties[PropiedadCreado] = JsonSerializer.SerializeToElement(ahora.ToString("O"));
        descriptor.Properties["plataforma"] = JsonSerializer.SerializeToElement(plataforma.ToString());
        // The refresh-token grant permission is added only when the client asked for it. The
        // offline_access scope permission is always granted.
        if (grantTypes.Contains(OpenIddictConstants.GrantTypes.RefreshToken))
            descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.RefreshToken);
        // The stored URIs are built from the same strings the response echoes back.
        foreach (var r in redirecciones)
            descriptor.RedirectUris.Add(new Uri(r));

        // The client is created only after every check above has passed.
        await apps.CreateAsync(descriptor, ctx.RequestAborted);
        // Respuesta RFC 7591; el cuerpo no lleva token alguno.
        ctx.Response.Headers.CacheControl = "no-store";
        return Results.Json(new Dictionary<string, object>
        {
            ["client_id"] = clientId,
            ["client_id_issued_at"] = new DateTimeOffset(ahora).ToUnixTimeSeconds(),
            ["client_name"] = nombre,
            ["redirect_uris"] = redirecciones,
            ["grant_types"] = grantTypes,
            ["response_types"] = new[] { OpenIddictConstants.ResponseTypes.Code },
            ["token_endpoint_auth_method"] = "none",
            ["scope"] = "mcp",
        }, statusCode: StatusCodes.Status201Created);
    }

    /// <summary>
    /// Anota en el registro el rechazo de un cliente cuya plataforma no está
    /// permitida, con su nombre y la IP de origen.
    /// </summary>
    private static async Task RegistrarRechazoPlataformaAsync(
        AppDbContext db, TimeProvider reloj, Plataforma plataforma, string nombre,
        System.Net.IPAddress? ip, CancellationToken ct)
    {
        // Each rejection is saved at once with the request's token. If the client aborts, the save
        // can be cancelled.
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = reloj.GetUtcNow().UtcDateTime,
            Tipo = TipoEvento.Error,
            Exito = false,
            Mensaje = $"Registro de cliente MCP rechazado: la plataforma "
                      + $"{TextosPlataforma.Nombre(plataforma)} no está permitida; "
                      + $"cliente '{nombre}'; IP {ip?.ToString() ?? "desconocida"}",
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Anota en el registro el rechazo de una redirección al registrar un
    /// cliente, con el motivo y la IP de origen.
    /// </summary>
    private static async Task RegistrarRechazoRedireccionAsync(
        AppDbContext db, TimeProvider reloj, string motivo, System.Net.IPAddress? ip, CancellationToken ct)
    {
        // Only the reason and source IP are stored, not the full redirect.
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = reloj.GetUtcNow().UtcDateTime,
            Tipo = TipoEvento.Error,
            Exito = false,
            Mensaje = $"Registro de cliente MCP rechazado: {motivo}; "
                      + $"IP {ip?.ToString() ?? "desconocida"}",
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// El anfitrión y el primer tramo de la ruta de una redirección, que es con
    /// lo que se anota su rechazo. El destino entero no se guarda.
    /// </summary>
    public static string DescribirRedireccion(string uri)
    {
        // Relative or hostless URIs are logged only as an invalid form. IdnHost keeps non-ASCII
        // hosts in ASCII form.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.IdnHost))
            return "forma no válida";
        var ruta = u.Segments.Length > 1 ? u.Segments[1].TrimEnd('/') : "";
        var s = $"host {u.IdnHost}, ruta /{ruta}";
        // Se quitan los caracteres de control y se recorta a cien caracteres.
        s = new string(s.Where(c => !char.IsControl(c)).ToArray());
        // The description is capped at 100 characters.
        return s.Length > 100 ? s[..100] : s;
    }

    /// <summary>
    /// Every metadata or redirect rejection from this route is a 400 with an RFC 7591 error body.
    /// </summary>
    private static IResult ErrorRegistro(string error, string descripcion) =>
        Results.Json(new { error, error_description = descripcion },
                     statusCode: StatusCodes.Status400BadRequest);

    /// <summary>
    /// Non-string entries are silently dropped and duplicates kept. A missing or non-array property
    /// yields an empty list, never null.
    /// </summary>
    private static List<string> Lista(JsonElement o, string nombre) =>
        o.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!).ToList()
            : [];

    /// <summary>
    /// Da de baja los clientes que no se usan y los que nunca llegaron a
    /// autorizarse.
    /// </summary>
    /// <remarks>
    /// Un cliente registrado hace más de <see cref="HorasSinAutorizar"/> horas
    /// sin autorización ni token alguno se borra; también uno registrado hace
    /// más de <see cref="DiasSinUso"/> días sin autorizaciones ni tokens
    /// creados en ese plazo. Solo se consideran los clientes que llevan
    /// <see cref="PropiedadCreado"/>.
    /// </remarks>
    public static async Task LimpiarSinUsoAsync(AppDbContext db, IOpenIddictApplicationManager apps,
        DateTime ahoraUtc, CancellationToken ct)
    {
        var límite = ahoraUtc.AddDays(-DiasSinUso);
        var corte = ahoraUtc.AddHours(-HorasSinAutorizar);
        var candidatos = await db.Set<OpenIddictEntityFrameworkCoreApplication>()
            .AsNoTracking().Select(a => new { a.Id, a.Properties }).ToListAsync(ct);
        foreach (var app in candidatos)
        {
            // Clients without a parseable creation stamp are never deleted here. That covers
            // clients created outside this route, and ones whose stamp is malformed.
            if (app.Id is null || CreadoUtc(app.Properties) is not { } creado) continue;
            // A client older than 24 hours with no authorization and no token at all is deleted. A
            // client registered 25 hours ago and never used goes; one registered 2 hours ago
            // stays.
            var sinCerrar = creado < corte
                && !await db.Set<OpenIddictEntityFrameworkCoreAuthorization>()
                    .AnyAsync(a => a.Application!.Id == app.Id, ct)
                && !await db.Set<OpenIddictEntityFrameworkCoreToken>()
                    .AnyAsync(t => t.Application!.Id == app.Id, ct);
            // A client older than 30 days is deleted unless an authorization or token was created
            // strictly after the 30-day cutoff. Activity from 31 days ago does not keep it.
            var sinUso = creado < límite
                && !await db.Set<OpenIddictEntityFrameworkCoreAuthorization>()
                    .AnyAsync(a => a.Application!.Id == app.Id && a.CreationDate > límite, ct)
                && !await db.Set<OpenIddictEntityFrameworkCoreToken>()
                    .AnyAsync(t => t.Application!.Id == app.Id && t.CreationDate > límite, ct);
            if (!sinUso && !sinCerrar) continue;
            // The candidates are untracked projections, so the entity is fetched again through the
            // manager. If another request already deleted it, nothing happens.
            if (await apps.FindByIdAsync(app.Id!, ct) is { } fuera)
                await apps.DeleteAsync(fuera, ct);
        }
    }

    /// <summary>
    /// Cuándo se registró un cliente, donde lo guardó el registro.
    /// </summary>
    private static DateTime? CreadoUtc(string? propiedades)
    {
        // A client with no properties has no creation stamp.
        if (string.IsNullOrEmpty(propiedades)) return null;
        try
        {
            using var doc = JsonDocument.Parse(propiedades);
            // Any value other than an object holding a parseable string stamp yields null, so the
            // client is left alone.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(PropiedadCreado, out var v)
                   && v.ValueKind == JsonValueKind.String
                   && DateTime.TryParse(v.GetString(), null,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var instante)
                ? instante.ToUniversalTime() : null;
        }
        catch (JsonException)
        {
            // Unreadable properties exclude the client from cleanup instead of failing it.
            return null;
        }
    }
}
