/*
 * Exposes three read-only MCP tools over company data: a fixed usage guide, the list of companies
 * for the caller, and a dashboard for one company and period. Both data tools read the caller's id
 * from the "sub" claim of the current HTTP request and pass it to the facade with the tool
 * arguments. Results are serialized into a single JSON text block that carries a web link.
 * Failures become a plain-text result flagged as an error. The dashboard tool records the company
 * on the call context before querying, and marks the call as rejected when the facade returns
 * null.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using DescargaXML.Web.Pages;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas MCP de empresas y su resumen. Solo lectura.
/// </summary>
[McpServerToolType]
public sealed class HerramientasEmpresasMcp(
    FachadaEmpresasMcp fachada,
    IHttpContextAccessor http,
    ContextoLlamadaMcp contexto,
    EnlacesMcp enlaces)
{
    /// <summary>Reglas de uso de la plataforma. Solo lectura y estable: no pega a la base de datos.</summary>
    [McpServerTool(Name = "guia_uso", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Devuelve las instrucciones de uso de Control Agent: qué herramientas hay, en qué orden usarlas y las reglas que protegen los datos. Solo lectura, sin argumentos.")]
    public string GuiaUso() => """
    Control Agent te da acceso a los datos fiscales de las empresas a las que el usuario tiene acceso, y a los pendientes del Despacho. Empieza con listar_empresas para obtener el id de cada empresa; las demás herramientas lo piden. Si no recibiste estas instrucciones al conectarte, llama primero a guia_uso, que devuelve este mismo texto.

    Consultas (solo lectura): tablero de la empresa; CFDI (buscar_cfdi y detalle_cfdi); reportes de IVA, determinación de IVA (determinacion_iva, con renglones=excluidos para ver qué quedó fuera), DIOT, estado de cuenta, antigüedad de saldos, anticipos, ingresos y egresos, nómina, contabilización, cruce contable (cruce_contable, con sus secciones), conciliación con el ADD, documentos relacionados e ingresos declarados; validaciones y proveedores 69-B; documentos guardados (constancia, opiniones y declaraciones); pendientes del Despacho y sus horas.

    Análisis financiero (estados_financieros, revision_contable, saldos_contables, movimientos_cuenta y situacion_fiscal): antes de un análisis, lee guia_analisis_financiero y sigue sus pasos. Con generar_reporte_word se arma el Word del análisis (cifras de Control Agent y tus textos): devuelve un enlace que debes darle al contador. No modifica datos: si el contador pide cambios, vuelve a generarlo con otros textos.

    Contabilización (CONTPAQi): las herramientas son por_contabilizar, catalogo_cuentas, bancos_empresa, conciliar_estado_cuenta, vista_previa_polizas, generar_polizas_txt, altas_por_hacer, vista_previa_altas y generar_altas_txt. Control Agent nunca escribe en CONTPAQi: entrega un TXT que el contador importa. Método en 6 pasos: (1) lista lo pendiente con por_contabilizar, de 1 a 3 meses; (2) si hay terceros nuevos, dalos de alta por pasos: con altas_por_hacer muestra su subcuenta propuesta, siempre con código y nombre (por ejemplo 10501100000 Clientes nacionales); genera el TXT de cuentas (generar_altas_txt, paso cuentas) solo con la confirmación del contador y espera a que lo importe; después el del padrón (paso padron), también con su confirmación y espera a que lo importe. Un paso no se genera mientras el anterior no esté en la contabilidad; (3) pídele al usuario el estado de cuenta de cada banco del periodo y concílialo con conciliar_estado_cuenta; si no lo tiene, muestra el menú de bancos_empresa: el usuario elige el banco de cada pago y las pólizas usan la fecha del CFDI o del complemento; (4) usa el precedente cuando existe; lo marcado parecido pide visto bueno expreso del contador; para lo que no tiene historial, propón cuentas de catalogo_cuentas, con su razón, en una tabla para el visto bueno del contador (origen ia), o pídele que diga exactamente cómo va; (5) haz vista_previa_polizas y genera el TXT solo con su confirmación; (6) tras la importación, vuelve a listar con por_contabilizar para confirmar que ya tienen póliza.

    Los faltantes nunca se suponen: se le dicen al contador, que decide si da el dato, acota o deja la póliza fuera. La cuenta de IVA de importación de un pedimento la confirma el contador (origen ia) o la captura a mano. Los movimientos ambiguos de la conciliación se le preguntan al usuario y se mandan en decisiones. Si la empresa tiene varias contabilidades y la respuesta pide elegir base, pregunta cuál. Si un CFDI es a público en general (RFC XAXX010101000) y su precedente no trae una cuenta que la póliza necesita (por ejemplo, la de ingreso), no la supongas ni la busques por tu cuenta: infórmalo al contador, que da la cuenta o te pide revisar otras pólizas anteriores.

    Acciones que MODIFICAN datos, siempre a nombre del usuario y marcadas "vía IA". Antes de usar cualquiera, confirma con el usuario:
    - Pendientes: comentar_pendiente, posponer_pendiente y atender_pendiente.
    - Horas propias: registrar_horas, corregir_horas y borrar_horas. Solo tocan capturas que el usuario registró.
    - Contabilización: conciliar_estado_cuenta guarda la conciliación en Control Agent; generar_polizas_txt y generar_altas_txt registran la generación y entregan un enlace de 24 horas para el TXT.
    - Portal: pedir_documento_portal pide una constancia u opinión al SAT o al IMSS. Tiene límite de una vez cada 30 días por documento y empresa; la respuesta dice cuándo se puede volver a pedir.

    Algunas cosas solo se hacen en la web. Cada respuesta trae un enlace; dáselo al usuario: editar la determinación de IVA (incluir o excluir CFDI y pedimentos, reparto, cerrar o reabrir el mes), Descargas del SAT, carga de documentos, configuración y usuarios.

    Las cifras ya vienen calculadas por Control Agent con sus reglas fiscales. Úsalas tal cual; no las recalcules a mano. Si una lista dice que se recortó, usa los totales que trae la respuesta, no la suma de lo que llegó.
    """;

    /// <summary>Lista las empresas que el usuario puede consultar.</summary>
    [McpServerTool(Name = "listar_empresas", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lista las empresas que el usuario puede consultar: id, nombre, RFC, si tiene la e.firma completa y si está ligada al ADD. Úsala primero para obtener el id que piden las demás herramientas. Nunca muestra empresas ajenas. Si no recibiste las instrucciones de Control Agent al conectarte, lee primero guia_uso.")]
    public async Task<CallToolResult> ListarEmpresas(CancellationToken ct)
    {
        // UsuarioId() is null when the claim is missing or not an integer; that null goes to the
        // facade unchanged, and this method makes no check of its own.
        var lista = await fachada.ListarEmpresasAsync(UsuarioId(), ct);
        // The anonymous object's property names come from the member accesses and are camel-cased
        // by the Web defaults, so the JSON keys are empresas, mensaje and enlace; the link is the
        // companies page passed through enlaces.Absoluto.
        return Respuesta(new { lista.Empresas, lista.Mensaje, enlace = enlaces.Absoluto("/Empresas") });
    }

    /// <summary>Tablero de una empresa: ingresos, egresos, pagos, traslados e IVA por mes.</summary>
    [McpServerTool(Name = "tablero_empresa", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Tablero de una empresa por periodo: ingresos, egresos, nómina, pagos y traslados (emitidos y recibidos); netos e IVA por mes con totales (el neto recibido incluye la nómina emitida); y los 10 principales clientes y proveedores. Importes en pesos ya calculados. IvaAcreditable ya incluye el IVA de importación (pedimentos) que da la Determinación de IVA; IvaImportacion es esa parte. Al dar el IVA acreditable, aclara cuánto de él es IVA de importación. Sin año usa el año en curso; sin mes, el año completo. Requiere el id de listar_empresas. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> TableroEmpresa(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año, por ejemplo 2026. Opcional.")] int? anio = null,
        [Description("Mes del 1 al 12. Opcional; sin mes, todo el año.")] int? mes = null,
        CancellationToken ct = default)
    {
        // Fija la empresa antes de saber si se tiene acceso: ante un rechazo la respuesta no
        // difiere de una empresa inexistente.
        contexto.Empresa(empresa);
        // DateTime.Today reads the server's local clock and is passed as the reference date
        // alongside the optional year and month, which stay null when omitted.
        var tablero = await fachada.TableroAsync(UsuarioId(), empresa, anio, mes, DateTime.Today, ct);
        // A null dashboard is the only failure case handled here, and it always produces the same
        // message.
        if (tablero is null)
        {
            // Rechazar receives the same id already set through contexto.Empresa, so the rejection
            // is tied to the requested company.
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The IVA link uses the period the facade resolved, not the raw arguments. With no month,
        // that is the whole year. The DateOnly bounds become midnight DateTime values.
        var analizar = enlaces.Absoluto(LigasTablero.Iva(
            empresa, tablero.Periodo.Desde.ToDateTime(TimeOnly.MinValue), tablero.Periodo.Hasta.ToDateTime(TimeOnly.MinValue)));
        // Produces {"tablero": {...}, "enlace": "..."}; the dashboard's own properties go through
        // the same camelCase policy.
        return Respuesta(new { tablero, enlace = analizar });
    }

    /// <summary>Usuario autenticado (claim <c>sub</c>), o <c>null</c> si falta o es inválido.</summary>
    private int? UsuarioId() =>
        int.TryParse(http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The whole payload becomes one text block; IsError keeps its default false, so the client
    /// reads it as a successful result.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }]
    };

    /// <summary>
    /// The message is sent as plain text, not JSON, and IsError true makes the MCP client treat the
    /// call as failed rather than as data.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }]
    };
}
