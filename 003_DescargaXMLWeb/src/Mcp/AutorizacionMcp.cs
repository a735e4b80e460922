using System.Security.Claims;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Licencias;
using DescargaXML.Core.Mcp;
using DescargaXML.Web.Pages;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Autorización y canje de tokens del servidor MCP.
///
/// Aquí viven los dos endpoints que OpenIddict deja en manos de la aplicación:
/// el de aprobación (el usuario dice que sí por la sesión de la app) y el de
/// token (se canjea el código o se renueva la sesión). El resto del protocolo,
/// código, tokens, PKCE y renovación, lo sigue llevando OpenIddict.
/// </summary>
public static class AutorizacionMcp
{
    public const string MensajeSinPermiso =
        "Tu administrador debe darte permiso para conectarte con IA";

    /// <summary>
    /// Shared by the switched-off case, a failed licence check and the token endpoint refusals.
    /// </summary>
    public const string MensajeNoDisponible =
        "La conexión con IA no está disponible. Consulta con tu administrador.";

    public const string RutaSegundoFactor = "/Cuenta/SegundoFactor";

    /// <summary>
    /// Aprueba o deniega la solicitud de autorización. O pide iniciar sesión, o
    /// muestra la página de consentimiento. La plataforma se fija aquí, con la
    /// ruta por la que entró el cliente, y no la puede elegir el usuario.
    /// </summary>
    public static async Task<IResult> AutorizarAsync(
        HttpContext ctx,
        AppDbContext db,
        IOpenIddictApplicationManager apps,
        OpenIddict.Abstractions.IOpenIddictAuthorizationManager autorizaciones,
        IAntiforgery antiforgery,
        IEstadoLicencia licencia,
        EstadoDireccionMcp estado,
        TimeProvider reloj,
        ServicioConfiguracionMcp configuracion)
    {
        var ct = ctx.RequestAborted;
        var request = ctx.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("Sin solicitud OpenIddict.");

        // Primero la licencia y el encendido: si la conexión no está disponible
        // se saca al usuario aunque no haya sesión que comprobar.
        var motivoCerrado = await MotivoNoDisponibleAsync(estado, licencia, ct);
        if (motivoCerrado is not null)
            return PaginasOAuthMcp.Mensaje(ctx, StatusCodes.Status403Forbidden,
                "Conexión no disponible", motivoCerrado);

        // Cookies es el esquema de la sesión de la app.
        var entrada = await ctx.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // A missing session and an inactive user both end in the same sign-in challenge.
        var idSesion = entrada.Succeeded ? UsuarioActual.Id(entrada.Principal!) : null;
        var usuario = idSesion is int id
            ? await db.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id && u.Activo, ct)
            : null;

        // The challenge returns to this same authorization request with its parameters rebuilt.
        if (usuario is null)
            return Results.Challenge(
                new AuthenticationProperties { RedirectUri = UrlSolicitud(ctx) },
                [CookieAuthenticationDefaults.AuthenticationScheme]);

        var cliente = await apps.FindByClientIdAsync(request.ClientId!, ct)
            ?? throw new InvalidOperationException("Cliente desconocido.");

        // El nombre del cliente lo elige quien registró la aplicación, así que
        // se limpia antes de escribirlo en la bitácora y en pantalla.
        var nombreCliente = Limpio(await apps.GetDisplayNameAsync(cliente, ct)
            ?? "Aplicación sin nombre", 64);
        // May be null; the log then records "desconocida".
        var ip = ctx.Connection.RemoteIpAddress;

        // La plataforma sale de la ruta por la que el cliente entró y no de
        // lo que declare, así que un cliente manipulado no puede saltarse un
        // selector apagado.
        var plataformaCliente = await PlataformasMcp.DeClienteAsync(apps, cliente, ct);
        // A client not tied to a known platform route gets the generic message and no log entry.
        if (plataformaCliente is null)
            return PaginasOAuthMcp.Mensaje(ctx, StatusCodes.Status403Forbidden,
                "Conexión no disponible", MensajeNoDisponible);

        // Una plataforma apagada también desactiva su ruta exacta. Se
        // vuelve a consultar aquí, no se confía en un encendido copiado en la
        // solicitud OAuth.
        if (!await configuracion.PlataformaPermitidaAsync(plataformaCliente.Value, ct))
        {
            await BitacoraAsync(db, reloj, false,
                $"Conexión con {TextosPlataforma.Nombre(plataformaCliente.Value)} rechazada: la plataforma no está permitida",
                usuario.NombreUsuario, nombreCliente, ip, ct);
            return PaginasOAuthMcp.Mensaje(ctx, StatusCodes.Status403Forbidden,
                "Plataforma no permitida", PlataformasMcp.MotivoApagada(plataformaCliente.Value));
        }

        // Quien tenga sesión no por eso puede conectarse: el permiso lo da el
        // administrador. Sin él la página de consentimiento no se muestra, ni una
        // denegación, ni con el selector de autenticación visible.
        if (!usuario.PuedeConectarIa)
        {
            await BitacoraAsync(db, reloj, false,
                $"Conexión con {TextosPlataforma.Nombre(plataformaCliente.Value)} rechazada: el usuario no tiene permiso",
                usuario.NombreUsuario, nombreCliente, ip, ct);
            return PaginasOAuthMcp.Mensaje(ctx, StatusCodes.Status403Forbidden,
                "Sin permiso", MensajeSinPermiso);
        }

        // The second factor is required before consent is shown or a POST is acted on.
        if (!usuario.SegundoFactorActivo)
        {
            // El consentimiento se muestra por una solicitud a parte, no en el
            // formulario de la autenticación de dos pasos, que solo lleva el usuario y
            // la contraseña. Para no tener esperando en memoria la solicitud que envió
            // el cliente, se reconstruye tal cual al volver.
            var returnUrl = UrlSolicitud(ctx);
            // A 302 without preserving the method, so the browser returns to the rebuilt URL with
            // a GET.
            return Results.Redirect($"{ctx.Request.PathBase}{RutaSegundoFactor}?ReturnUrl={Uri.EscapeDataString(returnUrl)}",
                permanent: false, preserveMethod: false);
        }

        if (ctx.Request.Method == HttpMethods.Post)
        {
            try
            {
                // The form is validated before reading accept or deny, so a post without this
                // page's token cannot approve or deny.
                await antiforgery.ValidateRequestAsync(ctx);
            }
            catch (AntiforgeryValidationException)
            {
                return PaginasOAuthMcp.Mensaje(ctx, StatusCodes.Status400BadRequest,
                    "Formulario no válido", "Vuelve a iniciar la conexión desde tu IA.");
            }

            // Deny is checked before accept, so a form carrying both is treated as a cancellation.
            // A POST with neither falls through and shows the consent page again.
            if (ctx.Request.Form.ContainsKey("deny"))
            {
                await BitacoraAsync(db, reloj, false,
                    $"Conexión con {TextosPlataforma.Nombre(plataformaCliente.Value)} cancelada por el usuario",
                    usuario.NombreUsuario, nombreCliente, ip, ct);
                return Rechazar(OpenIddictConstants.Errors.AccessDenied,
                    "El usuario canceló la conexión.");
            }

            if (ctx.Request.Form.ContainsKey("accept"))
            {
                var resultado = await EmitirAsync(ctx, request, usuario, cliente,
                    plataformaCliente.Value, apps, autorizaciones, estado.Actual, ct);
                // Logged only after issuing returns, so an exception while issuing is not recorded
                // as a success.
                await BitacoraAsync(db, reloj, true,
                    $"Conexión con {TextosPlataforma.Nombre(plataformaCliente.Value)} autorizada", usuario.NombreUsuario, nombreCliente, ip, ct);
                return resultado;
            }
        }

        // Se conservan solo los parámetros necesarios para reanudar la
        // solicitud.
        var tokens = antiforgery.GetAndStoreTokens(ctx);
        var origen = RedireccionesMcp.Origen(request.RedirectUri);
        // Drops the previous decision and the antiforgery field so re-posting the consent form
        // carries only the original OAuth parameters plus one fresh token.
        var parametros = request.GetParameters()
            .Where(p => p.Key is not ("accept" or "deny") && p.Key != tokens.FormFieldName)
            .Select(p => new KeyValuePair<string, string>(p.Key, p.Value.ToString() ?? ""))
            .ToList();

        // With no recognised origin the page shows a fixed text, while the raw null is passed on
        // separately.
        return PaginasOAuthMcp.Consentimiento(ctx, plataformaCliente.Value, nombreCliente, origen ?? "una dirección no reconocida",
            origen, usuario.NombreUsuario, parametros, tokens.FormFieldName, tokens.RequestToken);
    }

    private static async Task<IResult> EmitirAsync(
        HttpContext ctx,
        OpenIddictRequest request,
        Usuario usuario,
        object cliente,
        Plataforma plataforma,
        IOpenIddictApplicationManager apps,
        OpenIddict.Abstractions.IOpenIddictAuthorizationManager autorizaciones,
        DireccionMcp direccion,
        CancellationToken ct)
    {
        var identidad = new ClaimsIdentity(
            OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
            OpenIddictConstants.Claims.Name,
            OpenIddictConstants.Claims.Role);

        // The subject is the numeric user Id as text; CanjearAsync parses it back with
        // int.TryParse.
        identidad.SetClaim(OpenIddictConstants.Claims.Subject, usuario.Id.ToString())
                 .SetClaim(OpenIddictConstants.Claims.Name, usuario.NombreUsuario);

        var principal = new ClaimsPrincipal(identidad);
        FijarPlataforma(principal, plataforma);

        // offline_access is what lets OpenIddict issue a refresh token. The resource limits the
        // token to the current MCP URL.
        principal.SetScopes("mcp", OpenIddictConstants.Scopes.OfflineAccess);
        principal.SetResources(direccion.UrlMcp);

        // Una autorización guardada por usuario, aplicación y permisos. Así la
        // renovación la reconoce OpenIddict.
        var idCliente = await apps.GetIdAsync(cliente, ct);
        object? autorizacion = null;
        // Reuses the first valid permanent authorization for this user, client and scopes, and
        // stops there. A new one is created only when none matches, so repeated approvals do not
        // pile up authorizations.
        await foreach (var existente in autorizaciones.FindAsync(
            usuario.Id.ToString(), idCliente, OpenIddictConstants.Statuses.Valid,
            OpenIddictConstants.AuthorizationTypes.Permanent,
            principal.GetScopes(), ct))
        {
            autorizacion = existente;
            break;
        }

        autorizacion ??= await autorizaciones.CreateAsync(principal, usuario.Id.ToString(),
            idCliente, OpenIddictConstants.AuthorizationTypes.Permanent,
            principal.GetScopes(), ct);

        principal.SetAuthorizationId(await autorizaciones.GetIdAsync(autorizacion, ct));

        // Every claim, including plataforma, goes only into the access token.
        principal.SetDestinations(_ => [OpenIddictConstants.Destinations.AccessToken]);

        return Results.SignIn(principal, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// Reemplaza la plataforma por la de la ruta de canje. Un código o una
    /// renovación emitidos antes, que la traigan distinta, cambian a la de
    /// ahora y, si esa plataforma está apagada, la renovación se rechaza
    /// como el resto de las desactivaciones. Deja solo una, por si la
    /// identidad viajó con dos y se tomara la primera.
    /// </summary>
    private static void FijarPlataforma(ClaimsPrincipal principal, Plataforma plataforma)
    {
        foreach (var identidad in principal.Identities)
            foreach (var viejo in identidad.FindAll("plataforma").ToList())
                identidad.RemoveClaim(viejo);

        var claim = new Claim("plataforma", plataforma.ToString());
        claim.SetDestinations(OpenIddictConstants.Destinations.AccessToken);
        principal.Identities.First().AddClaim(claim);
    }

    /// <summary>
    /// Canjea el código o la renovación. La licencia sí se comprueba aquí: es
    /// donde se revoca la sesión que ya estuviera abierta cuando vence o el
    /// equipo se da de baja.
    /// </summary>
    public static async Task<IResult> CanjearAsync(
        HttpContext ctx,
        AppDbContext db,
        IEstadoLicencia licencia,
        EstadoDireccionMcp estado,
        IOpenIddictApplicationManager apps,
        ServicioConfiguracionMcp configuracion,
        TimeProvider reloj)
    {
        var request = ctx.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("Sin solicitud OpenIddict.");

        // Solo dos concesiones: el código de la aprobación y la renovación de la
        // sesión. Aceptar las otras dejaría abiertos esquemas que no se revisaron.
        if (!request.IsAuthorizationCodeGrantType() && !request.IsRefreshTokenGrantType())
            return Rechazar(OpenIddictConstants.Errors.UnsupportedGrantType, "Concesión no admitida.");

        // La identidad que se le entregó al emitir: la licencia y el encendido se
        // vuelven a leer al canjear o renovar.
        var entrada = await ctx.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        var principal = entrada.Principal
            ?? throw new InvalidOperationException("Sin principal de OpenIddict.");

        // Every closed reason, including a licence failure, reaches the client as the same generic
        // message.
        if (await MotivoNoDisponibleAsync(estado, licencia, ctx.RequestAborted) is not null)
            return Rechazar(OpenIddictConstants.Errors.InvalidGrant, MensajeNoDisponible);

        // La plataforma de la ruta de canje reemplaza la del código o de la
        // renovación, que pudieron abrirse por otra, y se comprueba: si la de
        // ahora está apagada, el canje se rechaza como el resto de
        // las desactivaciones.
        var cliente = request.ClientId is null
            ? null
            : await apps.FindByClientIdAsync(request.ClientId, ctx.RequestAborted);
        var plataformaCliente = cliente is not null
            ? await PlataformasMcp.DeClienteAsync(apps, cliente, ctx.RequestAborted)
            : null;
        if (plataformaCliente is null)
            return Rechazar(OpenIddictConstants.Errors.InvalidGrant, MensajeNoDisponible);

        if (!await configuracion.PlataformaPermitidaAsync(plataformaCliente.Value, ctx.RequestAborted))
        {
            // Falls back to 0 only so the refusal can still be logged. The grant is refused either
            // way, and the name becomes "desconocido" when no user row matches.
            var id = int.TryParse(principal.GetClaim(OpenIddictConstants.Claims.Subject), out var i) ? i : 0;
            var nombreUsuario = await db.Usuarios.AsNoTracking().Where(u => u.Id == id)
                .Select(u => u.NombreUsuario).FirstOrDefaultAsync(ctx.RequestAborted);
            // Safe to dereference here: plataformaCliente is only non-null when cliente was found.
            var nombreCliente = Limpio(
                await apps.GetDisplayNameAsync(cliente!, ctx.RequestAborted) ?? "Aplicación sin nombre", 64);
            await BitacoraAsync(db, reloj, false,
                $"Canje o renovación con {TextosPlataforma.Nombre(plataformaCliente.Value)} rechazado: la plataforma no está permitida",
                nombreUsuario ?? "desconocido", nombreCliente, ctx.Connection.RemoteIpAddress, ctx.RequestAborted);
            return Rechazar(OpenIddictConstants.Errors.InvalidGrant, PlataformasMcp.MotivoApagada(plataformaCliente.Value));
        }

        // También en la renovación: un token ya emitido no sobrevive al
        // permiso. El administrador se lo retira, el usuario pierde el permiso
        // o la cuenta queda inactiva, y la renovación se rechaza.
        if (!int.TryParse(principal.GetClaim(OpenIddictConstants.Claims.Subject), out var idUsuario)
            || !await db.Usuarios.AsNoTracking().AnyAsync(
                u => u.Id == idUsuario && u.Activo && u.PuedeConectarIa, ctx.RequestAborted))
        {
            return Rechazar(OpenIddictConstants.Errors.InvalidGrant,
                "El usuario ya no puede conectarse con IA.");
        }

        // Replaced only after every check has passed, so the new token carries the platform of the
        // exchange route.
        FijarPlataforma(principal, plataformaCliente.Value);
        return Results.SignIn(principal,
            authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// El motivo por el que la conexión no está disponible, o null si se puede
    /// seguir. Sin comprobar la licencia no se deja entrar. El texto es el
    /// mismo antes y después de iniciar sesión.
    /// </summary>
    internal static async Task<string?> MotivoNoDisponibleAsync(
        EstadoDireccionMcp estado, IEstadoLicencia licencia, CancellationToken ct)
    {
        // Checked before the licence, so no licence call is made while the connection is switched
        // off.
        if (!estado.Actual.Encendido)
            return MensajeNoDisponible;

        try
        {
            var estadoLicencia = await licencia.ObtenerEstadoAsync(ct);
            // Null only when the licence is neither blocked nor missing the AI connection.
            return estadoLicencia.Bloqueada || !estadoLicencia.IncluyeMcpIa
                ? "Tu licencia no incluye la conexión con IA"
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return MensajeNoDisponible;
        }
    }

    private static string UrlSolicitud(HttpContext ctx)
    {
        // Los datos que vienen con la solicitud de autorización no son de la
        // aplicación, así que se vuelven a poner al codificarla para que la ruta y
        // cada dato vayan codificados por separado.
        var datos = ctx.Request.HasFormContentType
            ? ctx.Request.Form.SelectMany(p => p.Value, (p, v) => new KeyValuePair<string, string>(p.Key, v!))
            : ctx.Request.Query.SelectMany(p => p.Value, (p, v) => new KeyValuePair<string, string>(p.Key, v!));

        // Drops the decision fields and the antiforgery field. When the user comes back after
        // signing in, the request arrives without a decision and shows consent instead of acting
        // on a stale one.
        datos = datos.Where(p => p.Key is not ("accept" or "deny")
                                  && !p.Key.StartsWith("__Request", StringComparison.Ordinal));

        return ctx.Request.PathBase + ctx.Request.Path
               + QueryString.Create(datos);
    }

    /// <summary>
    /// OpenIddict turns these properties into the OAuth error returned to the client.
    /// </summary>
    private static IResult Rechazar(string error, string descripcion)
        => Results.Forbid(new AuthenticationProperties(new Dictionary<string, string?>
        {
            [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = descripcion
        }), [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);

    private static async Task BitacoraAsync(
        AppDbContext db,
        TimeProvider reloj,
        bool exito,
        string accion,
        string nombreUsuario,
        string cliente,
        System.Net.IPAddress? ip,
        CancellationToken ct)
    {
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = reloj.GetUtcNow().UtcDateTime,
            Tipo = TipoEvento.ConexionIa,
            Exito = exito,
            // La acción ya lleva la plataforma con la que se intentó.
            Mensaje = $"{accion}; usuario '{Limpio(nombreUsuario, 64)}'; cliente '{cliente}'; IP {ip?.ToString() ?? "desconocida"}"
        });

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Quita lo que sobra de un nombre que viene de un cliente desconocido.</summary>
    private static string Limpio(string texto, int maximo)
    {
        // Control characters are removed first, then the result is trimmed and cut. For example, "
        // Abc\n " becomes "Abc", and a 70-character name keeps its first 64.
        var limpio = new string(texto.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return limpio.Length <= maximo ? limpio : limpio[..maximo];
    }
}
