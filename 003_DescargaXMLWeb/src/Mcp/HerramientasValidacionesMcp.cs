/*
 * Provides three read-only MCP tools: a summary of a company's CFDI validations, the findings of
 * one validation, and the company's suppliers on the 69-B list. Each tool first passes the company
 * id to the call context and then checks its inputs. It then calls a facade with the user id read
 * from the "sub" claim. A null facade result is treated as an unknown company: the company is
 * rejected in the context and an error block is returned. Otherwise the data is serialized as JSON
 * text, together with a link to the matching web page built through the links service.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Validaciones;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
namespace DescargaXML.Web.Mcp;

/// <summary>Herramientas MCP de solo lectura: resumen y hallazgos de las validaciones de CFDI de una empresa,
/// por ejercicio o por mes, y sus proveedores en la lista 69-B del SAT (EFOS).</summary>
[McpServerToolType]
public sealed class HerramientasValidacionesMcp
{
    private readonly FachadaValidacionesMcp _validaciones;
    private readonly FachadaEfosMcp _efos;
    private readonly EnlacesMcp _enlaces;
    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Call context: each tool calls Empresa on it before doing any work, and calls Rechazar only
    /// when the facade returns null.
    /// </summary>
    private readonly ContextoLlamadaMcp _contexto;

    /// <summary>
    /// Cap on suppliers returned. With 250 suppliers, 200 are returned, total stays 250, and a
    /// warning explains the cut.
    /// </summary>
    private const int TopeProveedores = 200;

    public HerramientasValidacionesMcp(FachadaValidacionesMcp validaciones, FachadaEfosMcp efos, EnlacesMcp enlaces, IHttpContextAccessor http, ContextoLlamadaMcp contexto)
    {
        _validaciones = validaciones;
        _efos = efos;
        _enlaces = enlaces;
        _http = http;
        _contexto = contexto;
    }

    [McpServerTool(Name = "resumen_validaciones", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Resumen de las validaciones de CFDI de una empresa por periodo: para cada clave, cuántos hallazgos hay sin revisar y cuántos ya se revisaron, en el mes (si se pide) y en el ejercicio. Indica si la validación necesita constancia y si es error o no deducible. Por omisión, CFDI recibidos y el año en curso. Requiere el id de listar_empresas. Solo lectura.")]
    public async Task<CallToolResult> ResumenValidaciones(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Ejercicio, por ejemplo 2026. Opcional; por omisión, el año en curso.")] int? ejercicio = null,
        [Description("Mes del 1 al 12. Opcional; sin mes, el ejercicio completo.")] int? mes = null,
        [Description("recibidas o emitidas. Por omisión, recibidas.")] string? lado = null,
        CancellationToken ct = default)
    {
        // This runs before any input check, so the company reaches the context even when a later
        // check returns an error.
        _contexto.Empresa(empresa);
        var (anio, errorEjercicio) = Ejercicio(ejercicio);
        if (errorEjercicio is not null) return Error(errorEjercicio);
        // A null month passes this pattern and means the whole year; only a given value outside 1
        // to 12 is refused.
        if (mes is < 1 or > 12) return Error("El mes debe ser del 1 al 12.");
        if (!Lado(lado, out var ladoCfdi)) return Error("El lado debe ser recibidas o emitidas.");

        // The user id may be null when the claim is missing or not an integer; it is passed on
        // unchanged for the facade to handle.
        var resumen = await _validaciones.ResumenAsync(UsuarioId(), empresa, anio, mes, ladoCfdi, ct);
        if (resumen is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }
        return Respuesta(new
        {
            resumen,
            enlace = _enlaces.Absoluto(LigaValidaciones(empresa, anio, mes, ladoCfdi, clave: null, revisados: false))
        });
    }

    [McpServerTool(Name = "hallazgos_validacion", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Detalle de una validación de CFDI de una empresa: los CFDI que la disparan, con UUID, fecha, contraparte, importe en pesos, detalle del hallazgo y revisión (quién y cuándo, si ya se revisó). Por omisión, los sin revisar. Hasta 200 hallazgos; si hay más, lo dice. La clave sale de resumen_validaciones. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> HallazgosValidacion(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Clave de la validación, por ejemplo pue-99 (de resumen_validaciones). Requerida.")] string? clave = null,
        [Description("Ejercicio, por ejemplo 2026. Opcional; por omisión, el año en curso.")] int? ejercicio = null,
        [Description("Mes del 1 al 12. Opcional; sin mes, el ejercicio completo.")] int? mes = null,
        [Description("recibidas o emitidas. Por omisión, recibidas.")] string? lado = null,
        [Description("true para los ya revisados; false (por omisión) para los sin revisar.")] bool revisados = false,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var (anio, errorEjercicio) = Ejercicio(ejercicio);
        if (errorEjercicio is not null) return Error(errorEjercicio);
        if (mes is < 1 or > 12) return Error("El mes debe ser del 1 al 12.");
        if (!Lado(lado, out var ladoCfdi)) return Error("El lado debe ser recibidas o emitidas.");

        // A null key is sent as an empty string. Because the facade runs before the key check, an
        // unknown company is reported ahead of an unknown key.
        var detalle = await _validaciones.DetalleAsync(UsuarioId(), empresa, clave ?? "", anio, mes, ladoCfdi, revisados, ct);
        if (detalle is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }
        // The key is checked against the catalog only after the company check; a blank or unknown
        // key yields an error even though the facade already answered.
        if (string.IsNullOrWhiteSpace(clave) || CatalogoValidaciones.Buscar(clave) is null)
            return Error("La validación no existe. Revisa las claves con resumen_validaciones.");

        var advertencias = new List<string>();
        // A validation that does not apply to the chosen side still returns its data, with a
        // warning that names the side.
        if (!detalle.Aplica) advertencias.Add("La validación no aplica a CFDI " + (ladoCfdi == LadoCfdi.Emitida ? "emitidos" : "recibidos") + ".");
        // With Total 350 and 200 findings returned, the warning says there are 350 and that the
        // first 200 are shown, and hayMas is true.
        if (detalle.Total > detalle.Hallazgos.Count) advertencias.Add($"Hay {detalle.Total} hallazgos; se devuelven los primeros {detalle.Hallazgos.Count}.");

        return Respuesta(new
        {
            detalle.Clave,
            detalle.Nombre,
            detalle.Lado,
            detalle.Ejercicio,
            detalle.Mes,
            detalle.Revisados,
            detalle.Aplica,
            total = detalle.Total,
            mostrados = detalle.Hallazgos.Count,
            hayMas = detalle.Total > detalle.Hallazgos.Count,
            avisos = advertencias,
            detalle.Hallazgos,
            enlace = _enlaces.Absoluto(LigaValidaciones(empresa, anio, mes, ladoCfdi, clave, revisados))
        });
    }

    [McpServerTool(Name = "proveedores_efos", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Proveedores de una empresa que aparecen en la lista 69-B del SAT (EFOS), con su situación (presunto, definitivo, desvirtuado o sentencia favorable), las fechas de publicación en el SAT y el DOF, y las facturas recibidas afectadas con su conteo, total e IVA en pesos. Por omisión solo presuntos y definitivos; con incluirHistorico también desvirtuados y sentencias. Solo proveedores, como la página /Efos. Requiere el id de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> ProveedoresEfos(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("true para incluir desvirtuados y con sentencia favorable. Por omisión, false.")] bool incluirHistorico = false,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);

        var lista = await _efos.ProveedoresAsync(UsuarioId(), empresa, incluirHistorico, ct);
        if (lista is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        var advertencias = new List<string>();
        // A missing list date is only a warning; the tool still returns whatever suppliers the
        // facade gave.
        if (lista.InformacionAl is null) advertencias.Add("Todavía no hay una lista 69-B bajada del SAT.");
        if (lista.Proveedores.Count > TopeProveedores) advertencias.Add($"Hay {lista.Proveedores.Count} proveedores; se devuelven los primeros {TopeProveedores}.");

        // Take keeps the facade's order, so the first 200 are whatever the facade put first.
        var proveedores = lista.Proveedores.Take(TopeProveedores).ToList();
        // The link adds IncluirHistorico only when it is true, so the page opens with its default
        // filter otherwise.
        return Respuesta(new
        {
            empresaId = empresa,
            incluirHistorico,
            informacionAl = lista.InformacionAl,
            total = lista.Proveedores.Count,
            mostrados = proveedores.Count,
            avisos = advertencias,
            proveedores,
            enlace = _enlaces.Absoluto($"/Efos?Filtrado=true&EmpresaId={empresa}{(incluirHistorico ? "&IncluirHistorico=true" : "")}")
        });
    }

    /// <summary>
    /// Defaults to the server's local current year. The range 2000 to 2100 is inclusive; 1999
    /// returns the year together with an error text, and callers then return that error without
    /// using the year.
    /// </summary>
    private static (int Anio, string? Error) Ejercicio(int? pedido)
    {
        var anio = pedido ?? DateTime.Today.Year;
        return anio is >= 2000 and <= 2100
            ? (anio, null)
            : (anio, "El ejercicio debe estar entre 2000 y 2100.");
    }

    /// <summary>
    /// Input is trimmed and lower-cased, so " Emitidas " works. Null, empty or blank input means
    /// recibidos, and singular forms are accepted. On false, lado is left as Recibida and is not
    /// meant to be used.
    /// </summary>
    private static bool Lado(string? texto, out LadoCfdi lado)
    {
        // The out parameter must be assigned on every path, so Recibida is set before the switch
        // and kept for blank input.
        lado = LadoCfdi.Recibida;
        // Null input stays null through the conditional operators and matches the first case, just
        // like an empty or trimmed-blank string.
        switch (texto?.Trim().ToLowerInvariant())
        {
            case null or "" or "recibida" or "recibidas":
                return true;
            case "emitida" or "emitidas":
                lado = LadoCfdi.Emitida;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Liga a la página de validaciones con los filtros de esta llamada.</summary>
    private static string LigaValidaciones(int empresa, int anio, int? mes, LadoCfdi lado, string? clave, bool revisados) =>
        $"/Validaciones?EmpresaId={empresa}&Ejercicio={anio}&Lado={lado}&Alcance={(mes is null ? "Ejercicio" : "Periodo")}&Revisados={(revisados ? "true" : "false")}"
        + (mes is null ? "" : $"&Mes={mes}")
        + (clave is null ? "" : "&Clave=" + Uri.EscapeDataString(clave));

    /// <summary>
    /// Null when there is no current HTTP context, no "sub" claim, or a claim value that is not an
    /// integer.
    /// </summary>
    private int? UsuarioId() => int.TryParse(_http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The relaxed encoder leaves
    /// accented letters and symbols unescaped in the text the client reads.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Success is a single text block holding the serialized object.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }]
    };

    /// <summary>
    /// Errors are plain text, not JSON, and are marked with IsError so the client can tell them
    /// apart from data.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }]
    };
}
