using System.Diagnostics;
using System.Security.Claims;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>Mide y registra cada llamada a las herramientas <c>tools/call</c> del MCP (Fase Mcp-1).</summary>
public static class BitacoraLlamadasMcp
{
    // Nombres públicos. No se sacan de las clases de las herramientas: la clase de Puerta
    // está en otro proyecto y no trae la [McpServerToolType]. Algo los une, así que cambiar
    // estos nombres exige revisar los permisos de control de acceso (puerta:permiso, puerta:plataforma)
    // y la consulta de Bitácora MCP que depende de ellos.
    /// <summary>Rechazo por licencia de Puerta.</summary>
    public const string HerramientaPuertaLicencia = "puerta:licencia";
    /// <summary>Rechazo del endurecimiento por plataforma: el llamador no está registrado como usuario Control Agent.</summary>
    public const string HerramientaPuertaPlataforma = "puerta:plataforma";
    /// <summary>Rechazo del control de acceso por permisos (Fase Mcp-Acceso-2).</summary>
    public const string HerramientaPuertaPermiso = "puerta:permiso";

    /// <summary>Lee usuario y entrada de los claims de un access token.</summary>
    public static (int? UsuarioId, string Nombre, EntradaMcp Entrada) LeerQuien(ClaimsPrincipal? usuario)
    {
        // A missing or non-numeric "sub" claim leaves the user id null. The call is still logged,
        // just without a user.
        var sub = usuario?.FindFirst("sub")?.Value;
        int? usuarioId = int.TryParse(sub, out var id) ? id : null;

        // A missing or unreadable "mcp_entrada" claim is logged as the OAuth entry point, never as
        // an error.
        var entrada = Enum.TryParse<EntradaMcp>(usuario?.FindFirst("mcp_entrada")?.Value, out var e)
            ? e
            : EntradaMcp.OAuth;

        // Nombre is null when the token has no "name" claim.
        return (usuarioId, usuario?.FindFirst("name")?.Value, entrada);
    }

    /// <summary>Plataforma del token. Solo llega en tokens de dispositivos emparejados.</summary>
    public static Plataforma? LeerPlataforma(ClaimsPrincipal? usuario)
    {
        var valor = usuario?.FindFirst("plataforma")?.Value;
        // IsDefined rejects numeric strings such as "7" that TryParse accepts but that match no
        // member. Anything unreadable gives null, as for tokens from unpaired devices.
        return Enum.TryParse<Plataforma>(valor, out var plataforma) && Enum.IsDefined(plataforma)
            ? plataforma
            : null;
    }

    /// <summary>
    /// Wraps the next tools/call handler so every call is timed and logged, including calls that
    /// throw.
    /// </summary>
    public static McpRequestFilter<CallToolRequestParams, CallToolResult> Filtro => siguiente => async (solicitud, ct) =>
    {
        var inicio = Stopwatch.GetTimestamp();
        var contexto = solicitud.Services?.GetService<ContextoLlamadaMcp>();
        // Starts as Error so a call whose handler throws is still logged as Error. The finally
        // block runs before the exception propagates.
        var resultado = ResultadoMcp.Error;
        try
        {
            var respuesta = await siguiente(solicitud, ct);
            // A response with IsError null counts as success.
            resultado = respuesta.IsError == true ? ResultadoMcp.Error : ResultadoMcp.Correcto;
            return respuesta;
        }
        finally
        {
            // Una llamada que la puerta rechazó devuelve una respuesta normal: sin esto la
            // bitácora marcaría como éxito lo que de facto falla en el cliente.
            if (contexto?.Rechazada == true) resultado = ResultadoMcp.Rechazado;
            // RegistrarAsync catches its own failures, so logging never replaces the tool's
            // response or its original exception.
            await RegistrarAsync(solicitud, contexto, resultado, inicio);
        }
    };

    private static async Task RegistrarAsync(
        RequestContext<CallToolRequestParams> solicitud,
        ContextoLlamadaMcp? contexto,
        ResultadoMcp resultado,
        long inicio)
    {
        // En una prueba unitaria del filtro no hay servicios: no hay nada que registrar.
        var servicios = solicitud.Services;
        if (servicios is null) return;

        try
        {
            // Outside an HTTP request there is no user. The record then gets a null id and the OAuth
            // entry point.
            var usuario = servicios.GetService<IHttpContextAccessor>()?.HttpContext?.User;
            var (usuarioId, nombre, entrada) = LeerQuien(usuario);

            // The duration is clamped so the int cast cannot overflow (int.MaxValue ms is about
            // 24.8 days). A missing tool name is stored as an empty string. A registered
            // TimeProvider, if any, replaces the system clock.
            var registro = new RegistroBitacoraMcp
            {
                FechaUtc = (servicios.GetService<TimeProvider>() ?? TimeProvider.System).GetUtcNow().UtcDateTime,
                UsuarioId = usuarioId,
                NombreUsuario = nombre,
                Entrada = entrada,
                Herramienta = solicitud.Params?.Name ?? "",
                EmpresaId = contexto?.EmpresaId,
                Resultado = resultado,
                DuracionMs = (int)Math.Min(int.MaxValue, Stopwatch.GetElapsedTime(inicio).TotalMilliseconds),
                Plataforma = LeerPlataforma(usuario)
            };

            // El filtro corre dentro del pipeline de peticiones, donde la bitácora
            // (DbContext de ámbito) no está disponible: se crea un ámbito propio.
            using var ambito = servicios.GetRequiredService<IServiceScopeFactory>().CreateScope();
            await ambito.ServiceProvider.GetRequiredService<ServicioBitacoraMcp>().RegistrarAsync(registro, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // La bitácora nunca debe tumbar la respuesta del MCP: el fallo se deja en el log.
            var log = servicios.GetService<ILoggerFactory>();
            // Without a logger factory the failure is dropped silently.
            log?.CreateLogger(typeof(BitacoraLlamadasMcp))
                .LogError(ex, "No se pudo registrar una llamada MCP en la bitácora.");
        }
    }
}
