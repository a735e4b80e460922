/*
 * Exposes one MCP tool that queues a portal query for one of three documents of a company, on the
 * caller's behalf. PedirDocumentoPortal records the company in the call context and maps the tipo
 * text to DocumentoPortalMcp. It then hands the user id, company, document and mas_reciente flag
 * to FachadaPortalMcp.PedirAsync. The facade's Resultado picks the answer: an error for an unknown
 * company, the per-AI limit, a missing e.firma or a rejection, each also calling Rechazar.
 * Otherwise it returns JSON offering the month's existing document, or a queued confirmation with
 * the attempt id. Dates are shown in Mexico time through HoraMexico.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.PortalSat;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas del portal del SAT por MCP. Solo piden los tres documentos que
/// se sacan con una consulta única con la e.firma — constancia de situación
/// fiscal, opinión de cumplimiento SAT y opinión IMSS — y nada más.
/// </summary>
[McpServerToolType]
public sealed class HerramientasPortalMcp
{
    /// <summary>
    /// Web defaults give camelCase names, and the relaxed encoder keeps accented Spanish text
    /// unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly FachadaPortalMcp _fachada;
    private readonly EnlacesMcp _enlaces;
    private readonly IHttpContextAccessor _http;
    private readonly ContextoLlamadaMcp _contexto;

    public HerramientasPortalMcp(
        FachadaPortalMcp fachada, EnlacesMcp enlaces,
        IHttpContextAccessor http, ContextoLlamadaMcp contexto)
    {
        _fachada = fachada;
        _enlaces = enlaces;
        _http = http;
        _contexto = contexto;
    }

    [McpServerTool(Name = "pedir_documento_portal", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = true),
     Description(
        "MODIFICA DATOS Y USA EL PORTAL: pone en cola una consulta al portal del " +
        "SAT (constancia de situación fiscal u opinión de cumplimiento SAT) o al " +
        "Buzón IMSS (opinión IMSS) con la e.firma de la empresa, a nombre del " +
        "usuario y \"vía IA\". Solo esos tres documentos. Si la empresa ya " +
        "tiene uno obtenido este mes (hora de México), lo ofrece y no pide otro, " +
        "salvo mas_reciente = true. Solo se acepta una petición por empresa y " +
        "documento cada 30 días vía IA; desde la web no hay ese límite. La consulta tarda unos minutos: " +
        "después se lee con constancia, opinion_sat u opinion_imss. Confirma con el usuario " +
        "antes de usarla.")]
    public async Task<CallToolResult> PedirDocumentoPortal(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Documento: constancia, opinion_sat u opinion_imss.")] string tipo,
        [Description("true para pedir uno nuevo aunque ya haya uno de este mes. Opcional; por omisión, false.")]
        bool mas_reciente = false,
        CancellationToken ct = default)
    {
        // Recorded before validation, so even a call with an invalid tipo is tied to this company.
        _contexto.Empresa(empresa);

        // Matching trims and ignores case, so "Opinion_SAT" is accepted.
        if (!Documento(tipo, out var documento))
        {
            return Error("El tipo debe ser constancia, opinion_sat u opinion_imss.");
        }

        // The user id may be null when the "sub" claim is missing or not numeric.
        var peticion = await _fachada.PedirAsync(UsuarioId(), empresa, documento, mas_reciente, ct);
        // The web page link is built once, since the DocumentoDelMes, LimiteClaude and queued answers all
        // include it.
        var pagina = Pagina(empresa, documento);

        switch (peticion.Resultado)
        {
            case ResultadoPeticionPortalMcp.EmpresaNoExiste:
                _contexto.Rechazar(empresa);
                return Error("La empresa no existe.");

            // This case reads DelMes and relies on the facade filling it. documento echoes the
            // caller's tipo text as sent, not a normalized name.
            case ResultadoPeticionPortalMcp.DocumentoDelMes:
                return Respuesta(new
                {
                    ok = true,
                    encolada = false,
                    mensaje = peticion.Mensaje,
                    documento = tipo,
                    empresaId = empresa,
                    obtenido = Fecha(peticion.DelMes!.ObtenidoUtc),
                    id = peticion.DelMes.Id,
                    datos = peticion.DelMes.Datos,
                    enlace = _enlaces.Absoluto(pagina),
                    nota = "El PDF y el detalle están en la herramienta del documento (constancia, opinion_sat u opinion_imss).",
                });

            // Both dates come from the facade. The message links to the web page because the
            // 30-day limit does not apply there.
            case ResultadoPeticionPortalMcp.LimiteClaude:
                _contexto.Rechazar(empresa);
                return Error(
                    $"Ya se pidió este documento vía IA el {Fecha(peticion.UltimaPeticionUtc!.Value)}. Desde una IA solo se " +
                    $"puede pedir una vez cada {30} días: podrás volver a " +
                    $"pedirlo a partir del {Fecha(peticion.PuedePedirDesdeUtc!.Value)}. Desde la web no hay " +
                    $"ese límite: pídelo aquí: {_enlaces.Absoluto(pagina)}");

            // The facade's own message is shown as it is.
            case ResultadoPeticionPortalMcp.SinEfirma or ResultadoPeticionPortalMcp.Rechazada:
                _contexto.Rechazar(empresa);
                return Error(peticion.Mensaje!);

            // Every other result falls here and is answered as queued, with the facade's
            // IntentoId.
            default:
                return Respuesta(new
                {
                    ok = true,
                    encolada = true,
                    mensaje = "La consulta al portal quedó en cola. Tarda unos minutos; " +
                              $"cuando termine, consulta el documento con la herramienta {Herramienta(documento)}.",
                    documento = tipo,
                    empresaId = empresa,
                    intento = peticion.IntentoId,
                    estado = "en cola",
                    enlace = _enlaces.Absoluto(pagina),
                });
        }
    }

    /// <summary>
    /// On failure the out value is still Constancia, so callers must check the return value.
    /// </summary>
    private static bool Documento(string? texto, out DocumentoPortalMcp documento)
    {
        documento = DocumentoPortalMcp.Constancia;
        switch (texto?.Trim().ToLowerInvariant())
        {
            case "constancia":
                documento = DocumentoPortalMcp.Constancia;
                return true;
            case "opinion_sat":
                documento = DocumentoPortalMcp.OpinionSat;
                return true;
            case "opinion_imss":
                documento = DocumentoPortalMcp.OpinionImss;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps the document back to the tool that reads it. Anything other than Constancia or
    /// OpinionSat gives opinion_imss.
    /// </summary>
    private static string Herramienta(DocumentoPortalMcp d) => d switch
    {
        DocumentoPortalMcp.Constancia => "constancia",
        DocumentoPortalMcp.OpinionSat => "opinion_sat",
        _ => "opinion_imss",
    };

    /// <summary>
    /// The constancia has its own page; both opinions share the Opiniones page, filtered to the
    /// company.
    /// </summary>
    private static string Pagina(int empresa, DocumentoPortalMcp d) => d == DocumentoPortalMcp.Constancia
        ? $"/Constancias?Filtrado=true&EmpresaIds={empresa}"
        : $"/Opiniones?Filtrado=true&EmpresaIds={empresa}";

    /// <summary>
    /// Converts UTC to Mexico time, formats it as aaaa-mm-dd hh:mm with invariant culture, and
    /// labels the zone.
    /// </summary>
    private static string Fecha(DateTime utc) =>
        HoraMexico.DesdeUtc(utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (hora de México)";

    /// <summary>
    /// Returns null when there is no HttpContext, no "sub" claim or a non-integer value.
    /// </summary>
    private int? UsuarioId()
    {
        var valor = _http.HttpContext?.User.FindFirst("sub")?.Value;
        return int.TryParse(valor, out var id) ? id : null;
    }

    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }],
    };

    /// <summary>
    /// IsError marks a tool-level failure with a readable message.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        Content = [new TextContentBlock { Text = texto }],
        IsError = true,
    };
}
