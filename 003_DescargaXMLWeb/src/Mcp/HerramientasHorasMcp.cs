/*
 * Exposes MCP tools for time entries on Despacho pendings: a read-only listing plus register,
 * correct and delete. Each tool calls the facade with the caller's id from the "sub" claim. Tools
 * that take a date check its format first. On success a tool records the pending's company on the
 * call context and returns JSON with a link to that company's pendings page. On failure it goes
 * through Rechazo, which marks the call as rejected and returns the message as an error result.
 * Correct and delete share Escritura to turn the facade's result into a response.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas MCP del registro de horas: consultarlas, capturarlas, corregirlas y borrarlas.
/// </summary>
[McpServerToolType]
public sealed class HerramientasHorasMcp(
    FachadaHorasMcp fachada,
    EnlacesMcp enlaces,
    IHttpContextAccessor http,
    ContextoLlamadaMcp contexto)
{
    /// <summary>
    /// Returned whenever the facade gives back null, so an unknown pending id and any other null
    /// outcome produce the same text.
    /// </summary>
    private const string NoExisteMensaje = "El pendiente no existe.";
    /// <summary>
    /// Returned before any facade call when the date is not exactly yyyy-MM-dd, for example
    /// "2026-3-5" or "05/03/2026".
    /// </summary>
    private const string FechaFormato = "La fecha debe tener formato aaaa-mm-dd.";

    /// <summary>Lista las horas capturadas en un pendiente y su total.</summary>
    [McpServerTool(Name = "horas_pendiente", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lista las horas capturadas en un pendiente del Despacho: el total y cada captura (id, fecha, horas, nota, quién la capturó y si es tuya). Úsala antes de corregir o borrar una captura para obtener su id. Un pendiente que no ves responde que no existe.")]
    public async Task<CallToolResult> HorasPendiente(
        [Description("Id del pendiente (de listar_pendientes o detalle_pendiente).")] int pendiente,
        CancellationToken ct = default)
    {
        // The result supplies both the company id and the hours, so the company is known only
        // after this call.
        var r = await fachada.ConsultarAsync(UsuarioId(), pendiente, ct);
        if (r is null)
        {
            // No company is passed because a null result gives none to report.
            return Rechazo(null, NoExisteMensaje);
        }

        // Empresa del pendiente: la lleva el enlace.
        contexto.Empresa(r.EmpresaId);
        // The total is the facade's figure, not a sum made here. Capture dates are formatted with
        // the invariant culture, and the Select runs when the serializer enumerates the captures.
        return Respuesta(new
        {
            pendiente,
            total = r.Horas.Total,
            capturas = r.Horas.Capturas.Select(c => new
            {
                id = c.Id,
                fecha = c.Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                horas = c.Horas,
                nota = c.Nota,
                usuario = c.NombreUsuario,
                esPropia = c.EsMia
            }),
            enlace = enlaces.Absoluto(LigaPendiente(r.EmpresaId))
        });
    }

    /// <summary>Registra horas en un pendiente, a nombre del usuario.</summary>
    [McpServerTool(Name = "registrar_horas", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("MODIFICA DATOS: registra horas dedicadas a un pendiente del Despacho, a nombre del usuario y marcadas \"vía IA\" en el historial. Reglas de la web: horas de 0.25 a 24, en cuartos de hora (0.25, 0.5, 0.75…); la fecha no puede ser futura (hora de México) y va en formato aaaa-mm-dd; la nota es opcional, de hasta 300 caracteres. Se puede capturar en un pendiente cerrado o atendido. No usa marca de concurrencia: capturar no depende del estado. Obtén el id con listar_pendientes o detalle_pendiente. Confirma con el usuario antes de usarla.")]
    public async Task<CallToolResult> RegistrarHoras(
        [Description("Id del pendiente (de listar_pendientes o detalle_pendiente).")] int pendiente,
        [Description("Fecha de las horas, en formato aaaa-mm-dd; no puede ser futura.")] string fecha,
        [Description("Horas, de 0.25 a 24 en cuartos de hora (0.25, 0.5, 0.75…).")] decimal horas,
        [Description("Nota opcional, hasta 300 caracteres.")] string? nota = null,
        CancellationToken ct = default)
    {
        // Only the format is checked in this method; the hour range, quarter-hour steps, future
        // dates and note length are not validated here.
        if (!TryFecha(fecha, out var dia))
        {
            return Rechazo(null, FechaFormato);
        }

        // DatosHora carries the parsed day, the hours and the note as received; an omitted note
        // stays null.
        var resultado = await fachada.RegistrarAsync(UsuarioId(), pendiente, new DatosHora(dia, horas, nota), ct);
        // A null result means the pending was not found. A result with Ok false passes on the
        // facade's message together with whatever company it reported, which may be null.
        if (resultado is null)
        {
            return Rechazo(null, NoExisteMensaje);
        }
        if (!resultado.Ok)
        {
            return Rechazo(resultado.EmpresaId, resultado.Mensaje);
        }

        // The code relies on EmpresaId being set whenever Ok is true; a null here throws
        // InvalidOperationException at the ! access.
        contexto.Empresa(resultado.EmpresaId!.Value);
        // The response carries the new capture's id from CapturaId, which horas_pendiente also
        // lists for later corrections.
        return Respuesta(new
        {
            ok = true,
            mensaje = resultado.Mensaje,
            pendiente,
            captura = resultado.CapturaId,
            enlace = enlaces.Absoluto(LigaPendiente(resultado.EmpresaId!.Value))
        });
    }

    /// <summary>Corrige una captura propia: sobrescribe fecha, horas y nota.</summary>
    [McpServerTool(Name = "corregir_horas", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("MODIFICA DATOS: sobrescribe la fecha, las horas y la nota de una captura tuya en un pendiente del Despacho; la versión anterior queda en el historial como \"vía IA\". Solo puedes corregir capturas que tú registraste; una ajena se rechaza. Mismas reglas que registrar_horas (cuartos de hora, fecha no futura, nota de 300). Obtén el id con horas_pendiente. Confirma con el usuario antes de usarla.")]
    public async Task<CallToolResult> CorregirHoras(
        [Description("Id de la captura (de horas_pendiente).")] int captura,
        [Description("Nueva fecha de las horas, en formato aaaa-mm-dd; no puede ser futura.")] string fecha,
        [Description("Nuevas horas, de 0.25 a 24 en cuartos de hora.")] decimal horas,
        [Description("Nueva nota, opcional, hasta 300 caracteres. Sin nota, queda sin nota.")] string? nota = null,
        CancellationToken ct = default)
    {
        // Same format check as registrar_horas, done before the facade is called.
        if (!TryFecha(fecha, out var dia))
        {
            return Rechazo(null, FechaFormato);
        }

        // Escritura takes a non-nullable result, so a missing or foreign capture is expected to
        // arrive as Ok false with a message.
        return Escritura(await fachada.CorregirAsync(
            UsuarioId(), captura, new DatosHora(dia, horas, nota), ct), captura);
    }

    /// <summary>Borra una captura propia.</summary>
    [McpServerTool(Name = "borrar_horas", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("MODIFICA DATOS: borra una captura de horas tuya de un pendiente del Despacho; el borrado queda en el historial como \"vía IA\". Solo puedes borrar capturas que tú registraste; una ajena se rechaza. Obtén el id con horas_pendiente. Confirma con el usuario antes de usarla.")]
    public async Task<CallToolResult> BorrarHoras(
        [Description("Id de la captura (de horas_pendiente).")] int captura,
        CancellationToken ct = default) =>
        Escritura(await fachada.BorrarAsync(UsuarioId(), captura, ct), captura);

    /// <summary>Respuesta común de corregir y borrar: confirmación y ruta de regreso de la empresa.</summary>
    private CallToolResult Escritura(ResultadoHorasMcp r, int captura)
    {
        // Failure forwards the facade's company, possibly null, so the rejection is recorded
        // against it.
        if (!r.Ok)
        {
            return Rechazo(r.EmpresaId, r.Mensaje);
        }

        // Same rule as registration: a successful result must carry EmpresaId.
        contexto.Empresa(r.EmpresaId!.Value);
        // The capture id is echoed from the tool argument, not read from the result.
        return Respuesta(new
        {
            ok = true,
            mensaje = r.Mensaje,
            captura,
            enlace = enlaces.Absoluto(LigaPendiente(r.EmpresaId!.Value))
        });
    }

    /// <summary>Lee la fecha en formato aaaa-mm-dd.</summary>
    private static bool TryFecha(string fecha, out DateOnly dia) =>
        DateOnly.TryParseExact(fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out dia);

    /// <summary>Ruta de los pendientes de la empresa en la web.</summary>
    private static string LigaPendiente(int empresaId) => $"/Despacho/Cliente/{empresaId}";

    /// <summary>Usuario autenticado (claim <c>sub</c>), o <c>null</c> si falta o es inválido.</summary>
    private int? UsuarioId() =>
        int.TryParse(http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// The rejection is recorded on the call context before the error result is built; empresaId is
    /// null when no company could be resolved.
    /// </summary>
    private CallToolResult Rechazo(int? empresaId, string mensaje)
    {
        contexto.Rechazar(empresaId);
        return Error(mensaje);
    }

    /// <summary>
    /// Same settings as the companies tools: camelCase names, and accented text left unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Wraps the serialized payload as one successful text block.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }]
    };

    /// <summary>
    /// Sends the message as plain text with IsError set, so the client sees a failed call.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }]
    };
}
