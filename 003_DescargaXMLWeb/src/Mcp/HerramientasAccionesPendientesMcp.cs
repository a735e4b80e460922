/*
 * Exposes three MCP tools that change a pendiente: comment on it, postpone it or mark it as
 * attended. Each tool checks its own text lengths or date format and returns a rejection at once
 * if the check fails. Otherwise it hands off to Ejecutar, which calls the facade with the caller's
 * user id from the sub claim, the pendiente id and the marca from the last read. The facade's
 * answer becomes either a JSON success with the new marca and an absolute link, or a plain error
 * text. Both the company and any rejection are reported to the shared call context.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Pendientes;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Las tres herramientas que MODIFICAN un pendiente: comentar, posponer y atender. Las tres pasan
/// por <see cref="FachadaPendientesMcp.ActuarAsync"/> con la marca del pendiente, a nombre del usuario.
/// </summary>
[McpServerToolType]
public sealed class HerramientasAccionesPendientesMcp
{
    /// <summary>
    /// Web defaults give camelCase property names; the relaxed encoder leaves accented and other
    /// non-ASCII characters unescaped in the JSON the model reads.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly FachadaPendientesMcp fachada;
    private readonly EnlacesMcp enlaces;
    private readonly IHttpContextAccessor http;
    private readonly ContextoLlamadaMcp contexto;

    public HerramientasAccionesPendientesMcp(FachadaPendientesMcp fachada, EnlacesMcp enlaces,
        IHttpContextAccessor http, ContextoLlamadaMcp contexto)
    {
        this.fachada = fachada;
        this.enlaces = enlaces;
        this.http = http;
        this.contexto = contexto;
    }

    [McpServerTool(Name = "comentar_pendiente", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false),
     Description("MODIFICA DATOS: agrega un comentario a un pendiente del Despacho, a nombre del usuario, "
                 + "marcado \"vía IA\" en el historial. Obtén el id y la marca con listar_pendientes o "
                 + "detalle_pendiente; si el pendiente cambió desde esa lectura, no se comenta y hay que "
                 + "volver a leerlo. El texto admite hasta 2000 caracteres. Confirma con el usuario antes "
                 + "de usarla.")]
    public Task<CallToolResult> ComentarPendiente(
        [Description("Id del pendiente (de listar_pendientes o detalle_pendiente).")] int pendiente,
        [Description("Marca que devolvió la última lectura del pendiente (campo marca).")] int marca,
        [Description("Texto del comentario, hasta 2000 caracteres.")] string texto,
        CancellationToken ct = default)
    {
        // Texts over 2000 characters are rejected before they reach the facade, with no company
        // because none is known yet; exactly 2000 characters passes.
        return texto is not null && texto.Length > 2000
            ? Task.FromResult(Rechazo(null, "El comentario no puede tener más de 2000 caracteres."))
            : Ejecutar(pendiente, marca, AccionPendiente.Comentar, texto, null, ct);
    }

    [McpServerTool(Name = "posponer_pendiente", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false),
     Description("MODIFICA DATOS: pospone un pendiente abierto hasta una fecha futura (hora de México). "
                 + "Deja de contar como abierto hasta esa fecha y queda registrado a nombre del usuario, "
                 + "\"vía IA\". La fecha debe ser posterior a hoy; si no lo es, se rechaza y el pendiente "
                 + "no cambia. Obtén el id y la marca con listar_pendientes o detalle_pendiente. Confirma "
                 + "con el usuario antes de usarla.")]
    public Task<CallToolResult> PosponerPendiente(
        [Description("Id del pendiente (de listar_pendientes o detalle_pendiente).")] int pendiente,
        [Description("Marca que devolvió la última lectura del pendiente (campo marca).")] int marca,
        [Description("Fecha hasta la que se pospone, en formato aaaa-mm-dd, posterior a hoy.")] string fecha,
        [Description("Nota opcional, hasta 2000 caracteres.")] string? nota = null,
        CancellationToken ct = default)
    {
        // Only the exact aaaa-mm-dd shape with a real calendar date parses; a value such as the
        // 31st of April is rejected here and the pendiente is left unchanged.
        if (!DateOnly.TryParseExact(fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var hasta))
        {
            return Task.FromResult(Rechazo(null, "La fecha debe tener formato aaaa-mm-dd."));
        }
        if (nota is not null && nota.Length > 2000)
            return Task.FromResult(Rechazo(null, "La nota no puede tener más de 2000 caracteres."));
        return Ejecutar(pendiente, marca, AccionPendiente.Posponer, nota, hasta, ct);
    }

    [McpServerTool(Name = "atender_pendiente", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false),
     Description("MODIFICA DATOS: marca un pendiente abierto como atendido por el usuario, con una nota "
                 + "opcional, a nombre del usuario y \"vía IA\". Si el detector lo vuelve a encontrar, se "
                 + "aplican las reglas de reapertura de la web. Obtén el id y la marca con "
                 + "listar_pendientes o detalle_pendiente. Confirma con el usuario antes de usarla.")]
    public Task<CallToolResult> AtenderPendiente(
        [Description("Id del pendiente (de listar_pendientes o detalle_pendiente).")] int pendiente,
        [Description("Marca que devolvió la última lectura del pendiente (campo marca).")] int marca,
        [Description("Nota opcional, hasta 2000 caracteres. Sin nota queda \"Atendido.\".")] string? nota = null,
        CancellationToken ct = default)
    {
        // Attending maps to the Resolver action; a null nota is passed on as it is.
        return nota is not null && nota.Length > 2000
            ? Task.FromResult(Rechazo(null, "La nota no puede tener más de 2000 caracteres."))
            : Ejecutar(pendiente, marca, AccionPendiente.Resolver, nota, null, ct);
    }

    /// <summary>
    /// Runs one action for the current user and maps the facade result: null means the pendiente
    /// does not exist, a failure keeps the facade's message as an error, and a success returns the
    /// new marca to send with the next action on that pendiente.
    /// </summary>
    private async Task<CallToolResult> Ejecutar(int pendiente, int marca, AccionPendiente accion, string? texto,
        DateOnly? hasta, CancellationToken ct)
    {
        var resultado = await fachada.ActuarAsync(UsuarioId(), pendiente, marca, accion, texto, hasta, ct);
        if (resultado is null) return Rechazo(null, "El pendiente no existe.");
        // The company is recorded in the call context whenever the facade reports one, whether the
        // action succeeded or not.
        if (resultado.EmpresaId is { } empresaId) contexto.Empresa(empresaId);
        // With empresa 7 and pendiente 42, the link is /Despacho/Cliente/7?Atender=42, which
        // EnlacesMcp makes absolute.
        return resultado.Ok
            ? Respuesta(new
            {
                ok = true,
                mensaje = resultado.Mensaje,
                pendiente,
                marca = resultado.Marca,
                enlace = enlaces.Absoluto(LigaPendiente(resultado.EmpresaId.Value, pendiente)),
            })
            : Rechazo(resultado.EmpresaId, resultado.Mensaje);
    }

    /// <summary>El enlace al modal de decidir un pendiente (<c>?Atender=</c>), como en la web.</summary>
    private static string LigaPendiente(int empresaId, int pendienteId) =>
        $"/Despacho/Cliente/{empresaId}?Atender={pendienteId}";

    /// <summary>
    /// Null when there is no HTTP context, no sub claim, or a sub claim that is not an integer; the
    /// facade receives that null as the user.
    /// </summary>
    private int? UsuarioId() =>
        int.TryParse(http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>Rechazo de negocio: <c>isError</c> para que el modelo lea el motivo.</summary>
    private CallToolResult Rechazo(int? empresaId, string? mensaje)
    {
        // Every rejection, including the ones made before the facade runs, is reported to the call
        // context, with the company when it is known.
        contexto.Rechazar(empresaId);
        return Error(mensaje!);
    }

    /// <summary>La respuesta como JSON dentro del objeto result.</summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }],
    };

    /// <summary>
    /// Errors carry the bare message text, not JSON, and have IsError set.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        Content = [new TextContentBlock { Text = texto }],
        IsError = true,
    };
}
