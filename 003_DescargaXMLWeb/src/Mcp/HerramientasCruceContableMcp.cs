/*
 * Serves the single read-only MCP cross-check tool. All arguments go through
 * PeticionCruceMcp.Crear, together with the injected clock's local time, and only a valid request
 * reaches the facade. The facade resolves the company for the user id from the "sub" claim. An
 * invalid cursor, or a null result meaning no such company, becomes an error result. Success is
 * serialized as JSON together with a link to the web report for the same months.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>Herramienta MCP de solo lectura: el cruce del auxiliar contable (DALRIREN) contra los CFDI
/// del portal SAT, por secciones y con cursor.</summary>
[McpServerToolType]
public sealed class HerramientasCruceContableMcp
{
    /// <summary>
    /// Returned whenever the facade rejects the cursor, telling the client to request the first
    /// page again.
    /// </summary>
    private const string MensajeCursor =
        "El cursor no es válido o no corresponde a esta consulta. Pide la primera página de nuevo, sin cursor.";

    private readonly FachadaCruceContableMcp _cruce;
    private readonly EnlacesMcp _enlaces;
    private readonly IHttpContextAccessor _http;
    private readonly ContextoLlamadaMcp _contexto;
    private readonly TimeProvider _reloj;

    public HerramientasCruceContableMcp(FachadaCruceContableMcp cruce, EnlacesMcp enlaces, IHttpContextAccessor http,
        ContextoLlamadaMcp contexto, TimeProvider reloj)
    {
        _cruce = cruce;
        _enlaces = enlaces;
        _http = http;
        _contexto = contexto;
        _reloj = reloj;
    }

    [McpServerTool(Name = "cruce_contable", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Cruce contable de una empresa: las pólizas de su contabilidad contra sus CFDI, de 1 a 12 meses. Secciones: resumen (totales por grupo de cuentas y de CFDI; por omisión), auxiliar (cuentas con sus movimientos; filtro cuenta), cfdi (cada CFDI con sus pólizas; filtro estado, por ejemplo sin_poliza), movimientos_sin_uuid y uuid_desconocidos (filtro estado). Las secciones con renglones se paginan: sigue cursorSiguiente con la misma consulta. Por omisión, el mes anterior. Requiere el id de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> CruceContable(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial aaaa-mm, por ejemplo 2026-01. Por omisión, el mes anterior.")] string? desde = null,
        [Description("Mes final aaaa-mm. Por omisión, el mes inicial.")] string? hasta = null,
        [Description("resumen, auxiliar, cfdi, movimientos_sin_uuid o uuid_desconocidos. Por omisión, resumen.")] string? seccion = null,
        [Description("Estado para filtrar las secciones cfdi o uuid_desconocidos. Opcional.")] string? estado = null,
        [Description("Código de cuenta (o parte) para filtrar la sección auxiliar. Opcional.")] string? cuenta = null,
        [Description("cursorSiguiente de la respuesta anterior, para la página siguiente. Opcional.")] string? cursor = null,
        [Description("Renglones por página, de 1 a 200. Por omisión, 200.")] int? limite = null,
        CancellationToken ct = default)
    {
        // The company id goes to the call context first, so it has it even when validation fails.
        _contexto.Empresa(empresa);
        // Crear receives the current local time, so its default months follow the injected clock.
        // Its error text is returned to the client as is.
        if (!PeticionCruceMcp.Crear(desde, hasta, seccion, estado, cuenta, cursor, limite,
                _reloj.GetLocalNow().DateTime, out var peticion, out var error))
            return Error(error);

        CruceContableMcp? cruce;
        try
        {
            // Here the company lookup happens inside the facade, and a null user id is passed
            // through unchanged.
            cruce = await _cruce.ConsultarAsync(UsuarioId(), empresa, peticion!, ct);
        }
        catch (CursorMcpInvalidoException)
        {
            return Error(MensajeCursor);
        }
        // A null result is the only not-found signal. Rechazar is called before the error is
        // returned.
        if (cruce is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The link uses Desde and Hasta from the validated request, not the raw arguments, so it
        // matches the months that were actually queried.
        return Respuesta(new
        {
            cruce,
            enlace = _enlaces.Absoluto(
                $"/Reportes/CruceContable?EmpresaId={empresa}&Desde={peticion!.Desde}&Hasta={peticion.Hasta}")
        });
    }

    /// <summary>
    /// Null when there is no HttpContext, no "sub" claim, or the value is not an integer.
    /// </summary>
    private int? UsuarioId() => int.TryParse(_http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// camelCase names with accented letters left unescaped, the same settings as the accounting
    /// tools.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }]
    };

    /// <summary>
    /// Flags the result as a tool error carrying a plain message instead of JSON.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }]
    };
}
