using System.Security.Claims;
using System.Text.Json;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Licencias;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using OpenIddict.Abstractions;

namespace DescargaXML.Web.Mcp;

/// <summary>Puertas de <c>/mcp</c>: licencia, plataforma de la conexión y permiso del usuario. Va antes de
/// <c>MapMcp</c>. La licencia que no pasa es 403; la plataforma o el permiso que no pasan, 401 con el motivo.
/// Los rechazos se registran en la bitácora.</summary>
public sealed class MiddlewarePuertasMcp
{
    private readonly RequestDelegate _siguiente;
    private readonly ILogger<MiddlewarePuertasMcp> _log;

    public MiddlewarePuertasMcp(RequestDelegate siguiente, EstadoDireccionMcp estado, ILogger<MiddlewarePuertasMcp> log)
    {
        _siguiente = siguiente;
        _log = log;
    }

    public const string MotivoApagado = "La conexión con IA está apagada.";
    public const string MotivoNoDisponible = "Control Agent no pudo leer la configuración de la conexión con IA. Intenta de nuevo en unos minutos.";
    public const string MotivoLicencia = "La licencia no incluye la conexión con IA o no está vigente.";
    public const string MotivoPermiso = "El usuario no tiene permiso para conectarse con IA.";

    /// <summary>No se pudo determinar la plataforma de la conexión: se rechaza con 401 y este motivo.</summary>
    public const string MotivoPlataformaDesconocida = "Control Agent no pudo determinar la IA de esta conexión.";

    /// <summary>Motivo de una plataforma apagada: delega en <see cref="PlataformasMcp.MotivoApagada"/>.</summary>
    public static string MotivoPlataforma(Plataforma plataforma) => PlataformasMcp.MotivoApagada(plataforma);

    /// <summary>
    /// Scoped services arrive as InvokeAsync parameters, resolved per request, because
    /// constructor-injected ones would live as long as the middleware. The gates run in order:
    /// license (403), platform (401), user permission (401).
    /// </summary>
    public async Task InvokeAsync(HttpContext contexto, AppDbContext db, IEstadoLicencia licencia, ServicioConfiguracionMcp configuracion, IOpenIddictApplicationManager apps, IMemoryCache cache)
    {
        // Only /mcp is gated. OAuth and metadata routes pass straight through.
        if (!contexto.Request.Path.StartsWithSegments("/mcp"))
        {
            await _siguiente(contexto);
            return;
        }

        var ct = contexto.RequestAborted;
        // The platform is resolved before the license gate so that even a license rejection is
        // logged with the platform when it is known.
        var plataforma = await PlataformaDeLlamadaAsync(contexto, apps, cache, ct);
        var licenciaOk = false;
        try
        {
            var estado = await licencia.ObtenerEstadoAsync(ct);
            licenciaOk = !estado.Bloqueada && estado.IncluyeMcpIa;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "No se pudo evaluar la licencia para /mcp; se rechaza.");
        }

        if (!licenciaOk)
        {
            await RegistrarRechazoAsync(contexto, "puerta:licencia", plataforma);
            await RechazarAsync(contexto, StatusCodes.Status403Forbidden, MotivoLicencia);
            return;
        }

        // Stays false when the platform is unknown or its check throws, and both cases end in the
        // 401 below.
        var permitida = false;
        if (plataforma is { } pPlat)
        {
            try { permitida = await configuracion.PlataformaPermitidaAsync(pPlat, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "No se pudo evaluar la plataforma de la conexión para /mcp; se rechaza.");
            }
        }

        if (plataforma is not { } plataformaLlamada || !permitida)
        {
            await RegistrarRechazoAsync(contexto, "puerta:plataforma", plataforma);
            // A known platform that is off, or whose check failed, gets that platform's message.
            // An unknown platform gets MotivoPlataformaDesconocida.
            await RechazarAsync(contexto, StatusCodes.Status401Unauthorized,
                plataforma is { } p ? MotivoPlataforma(p) : MotivoPlataformaDesconocida);
            return;
        }

        var permitido = false;
        try
        {
            // A missing or non-numeric subject leaves permitido false and yields the permission
            // 401 rather than an exception.
            var ok = int.TryParse(contexto.User.FindFirst(OpenIddictConstants.Claims.Subject)?.Value, out var uid);
            // Activo y con permiso: un usuario desactivado o sin permiso no sigue entrando con un token ya emitido.
            if (ok) permitido = await db.Usuarios.AsNoTracking().AnyAsync(u => u.Id == uid && u.Activo && u.PuedeConectarIa, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "No se pudo evaluar el permiso del usuario para /mcp; se rechaza.");
        }

        if (!permitido)
        {
            await RegistrarRechazoAsync(contexto, "puerta:permiso", plataformaLlamada);
            await RechazarAsync(contexto, StatusCodes.Status401Unauthorized, MotivoPermiso);
            return;
        }

        // Deja la plataforma de la conexión como claim para el resto de la llamada.
        if (!contexto.User.HasClaim(c => c.Type == "plataforma"))
            contexto.User.AddIdentity(new ClaimsIdentity([new Claim("plataforma", plataformaLlamada.ToString())]));

        await _siguiente(contexto);
    }

    /// <summary>
    /// Never throws except on cancellation. Any other failure becomes null, which the platform gate
    /// rejects.
    /// </summary>
    private async Task<Plataforma?> PlataformaDeLlamadaAsync(HttpContext contexto, IOpenIddictApplicationManager apps, IMemoryCache cache, CancellationToken ct)
    {
        try
        {
            return await PlataformasMcp.DeLlamadaAsync(contexto.User, apps, cache, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "No se pudo determinar la plataforma de una llamada a /mcp.");
            return null;
        }
    }

    private async Task RegistrarRechazoAsync(HttpContext contexto, string herramienta, Plataforma? plataforma)
    {
        // Only authenticated POSTs are logged. Other rejected requests, such as unauthenticated
        // ones or GETs, leave no bitácora entry.
        if (!HttpMethods.IsPost(contexto.Request.Method)) return;
        if (contexto.User.Identity?.IsAuthenticated != true) return;
        try
        {
            var (usuarioId, nombreUsuario, entrada) = BitacoraLlamadasMcp.LeerQuien(contexto.User);
            var registro = new RegistroBitacoraMcp
            {
                FechaUtc = (contexto.RequestServices.GetService<TimeProvider>() ?? TimeProvider.System).GetUtcNow().UtcDateTime,
                UsuarioId = usuarioId,
                NombreUsuario = nombreUsuario,
                Entrada = entrada,
                Herramienta = herramienta,
                Resultado = ResultadoMcp.Error,
                DuracionMs = 0,
                // Sin plataforma determinada, el registro queda sin ella.
                Plataforma = plataforma
            };
            // La bitácora se escribe en un ámbito de servicios propio.
            using var ambito = contexto.RequestServices.GetRequiredService<IServiceScopeFactory>().CreateScope();
            // CancellationToken.None lets the entry be written even after the client has
            // disconnected.
            await ambito.ServiceProvider.GetRequiredService<ServicioBitacoraMcp>().RegistrarAsync(registro, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The error is swallowed after logging so that the rejection response is still sent.
            _log.LogError(ex, "No se pudo registrar en la bitácora un rechazo de /mcp ({Herramienta}).", herramienta);
        }
    }

    /// <summary>Escribe el rechazo en JSON. La 401 lleva en WWW-Authenticate la URI del documento de metadatos
    /// del recurso, por donde el cliente descubre cómo autorizarse.</summary>
    internal static async Task RechazarAsync(HttpContext contexto, int estadoHttp, string motivo)
    {
        var respuesta = contexto.Response;
        // Con la respuesta ya empezada no se puede cambiar el estado.
        if (respuesta.HasStarted) return;

        respuesta.StatusCode = estadoHttp;
        if (estadoHttp == StatusCodes.Status401Unauthorized)
        {
            var direccion = contexto.RequestServices.GetRequiredService<EstadoDireccionMcp>().Actual;
            // resource_metadata is added only when the public address is known. Otherwise the
            // header carries just the error.
            respuesta.Headers.WWWAuthenticate = direccion.TieneDireccion
                ? $"Bearer error=\"invalid_token\", resource_metadata=\"{direccion.UrlMetadatosRecurso}\""
                : "Bearer error=\"invalid_token\"";
        }
        respuesta.ContentType = "application/json; charset=utf-8";
        // The body is always {"error": motivo}, serialized with default options.
        await respuesta.WriteAsync(
            JsonSerializer.Serialize(new { error = motivo }), contexto.RequestAborted);
    }
}
