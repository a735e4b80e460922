/*
 * Sets up the MCP server by registering two scoped per-call services, the server options and the
 * tool and prompt classes, all on the builder it extends. The options set here are the call-tool
 * logging filter, the instruction text sent to clients and the server's name and version. The
 * filter added here wraps each tools/call request. It reads ContextoLlamadaMcp from the request's
 * services to learn the company and whether the call was rejected, then writes one log record with
 * duration and result. The method returns the builder, so hosting code can keep chaining
 * configuration after it.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Registra el catálogo de herramientas y prompts del servidor MCP,
/// junto con el filtro de bitácora, las instrucciones y la identidad del servidor.
/// </summary>
public static class CatalogoMcp
{
    /// <summary>
    /// Extension method on IMcpServerBuilder. It returns the builder produced by the WithTools and
    /// WithPrompts chain at the end, not a new server.
    /// </summary>
    public static IMcpServerBuilder AgregarCatalogoMcp(
        this IMcpServerBuilder constructor)
    {
        // Contexto de la llamada: el filtro anota la empresa y el puente manda las cookies.
        constructor.Services.AddScoped<ContextoLlamadaMcp>();
        // Registered per scope like the call context, so each scope resolves its own instance
        // rather than one shared across requests.
        constructor.Services.AddScoped<EnlacesMcp>();

        constructor.Services.Configure<McpServerOptions>(o =>
        {
            // Placed in CallToolFilters, so only tools/call requests pass through the logging
            // filter; listing tools or prompts is not recorded.
            o.Filters.Request.CallToolFilters.Add(BitacoraLlamadasMcp.Filtro);
            // The tool names in this text are plain strings that nothing checks against the
            // registered tools. Renaming or removing a tool in any class below means editing this
            // text by hand, or clients will be told to call a tool that does not exist.
            o.ServerInstructions =
                "Control Agent te da acceso a los datos fiscales de las empresas a las que el usuario tiene acceso, y a los pendientes del Despacho. " +
                "Empieza con listar_empresas para obtener el id de cada empresa; las demás herramientas lo piden. " +
                "Si no recibiste estas instrucciones al conectarte, llama primero a guia_uso, que devuelve este mismo texto.\n\n" +
                "Consultas (solo lectura): tablero de la empresa; CFDI (buscar_cfdi y detalle_cfdi); reportes de IVA, determinación de IVA (determinacion_iva, con renglones=excluidos para ver qué quedó fuera), DIOT, estado de cuenta, antigüedad de saldos, anticipos, ingresos y egresos, nómina, contabilización, cruce contable (cruce_contable, con sus secciones), conciliación con el ADD, documentos relacionados e ingresos declarados; validaciones y proveedores 69-B; documentos guardados (constancia, opiniones y declaraciones); pendientes del Despacho y sus horas.\n\n" +
                "Análisis financiero (estados_financieros, revision_contable, saldos_contables, movimientos_cuenta y situacion_fiscal): antes de un análisis, lee guia_analisis_financiero y sigue sus pasos. Con generar_reporte_word se arma el Word del análisis (cifras de Control Agent y tus textos): devuelve un enlace que debes darle al contador. No modifica datos: si el contador pide cambios, vuelve a generarlo con otros textos.\n\n" +
                "Contabilización (CONTPAQi): las herramientas son por_contabilizar, catalogo_cuentas, bancos_empresa, conciliar_estado_cuenta, vista_previa_polizas, generar_polizas_txt, altas_por_hacer, vista_previa_altas y generar_altas_txt. Control Agent nunca escribe en CONTPAQi: entrega un TXT que el contador importa. Método en 6 pasos: (1) lista lo pendiente con por_contabilizar, de 1 a 3 meses; (2) si hay terceros nuevos, dalos de alta por pasos: con altas_por_hacer muestra su subcuenta propuesta, siempre con código y nombre (por ejemplo 10501100000 Clientes nacionales); genera el TXT de cuentas (generar_altas_txt, paso cuentas) solo con la confirmación del contador y espera a que lo importe; después el del padrón (paso padron), también con su confirmación y espera a que lo importe. Un paso no se genera mientras el anterior no esté en la contabilidad; (3) pídele al usuario el estado de cuenta de cada banco del periodo y concílialo con conciliar_estado_cuenta; si no lo tiene, muestra el menú de bancos_empresa: el usuario elige el banco de cada pago y las pólizas usan la fecha del CFDI o del complemento; (4) usa el precedente cuando existe; lo marcado parecido pide visto bueno expreso del contador; para lo que no tiene historial, propón cuentas de catalogo_cuentas, con su razón, en una tabla para el visto bueno del contador (origen ia), o pídele que diga exactamente cómo va; (5) haz vista_previa_polizas y genera el TXT solo con su confirmación; (6) tras la importación, vuelve a listar con por_contabilizar para confirmar que ya tienen póliza.\n\nLos faltantes nunca se suponen: se le dicen al contador, que decide si da el dato, acota o deja la póliza fuera. La cuenta de IVA de importación de un pedimento la confirma el contador (origen ia) o la captura a mano. Los movimientos ambiguos de la conciliación se le preguntan al usuario y se mandan en decisiones. Si la empresa tiene varias contabilidades y la respuesta pide elegir base, pregunta cuál. Si un CFDI es a público en general (RFC XAXX010101000) y su precedente no trae una cuenta que la póliza necesita (por ejemplo, la de ingreso), no la supongas ni la busques por tu cuenta: infórmalo al contador, que da la cuenta o te pide revisar otras pólizas anteriores.\n\n" +
                "Acciones que MODIFICAN datos, siempre a nombre del usuario y marcadas \"vía IA\". Antes de usar cualquiera, confirma con el usuario:\n" +
                "- Pendientes: comentar_pendiente, posponer_pendiente y atender_pendiente.\n" +
                "- Horas propias: registrar_horas, corregir_horas y borrar_horas. Solo tocan capturas que el usuario registró.\n" +
                "- Contabilización: conciliar_estado_cuenta guarda la conciliación en Control Agent; generar_polizas_txt y generar_altas_txt registran la generación y entregan un enlace de 24 horas para el TXT.\n" +
                "- Portal: pedir_documento_portal pide una constancia u opinión al SAT o al IMSS. Tiene límite de una vez cada 30 días por documento y empresa; la respuesta dice cuándo se puede volver a pedir.\n\n" +
                "Algunas cosas solo se hacen en la web. Cada respuesta trae un enlace; dáselo al usuario: editar la determinación de IVA (incluir o excluir CFDI y pedimentos, reparto, cerrar o reabrir el mes), Descargas del SAT, carga de documentos, configuración y usuarios.\n\n" +
                "Las cifras ya vienen calculadas por Control Agent con sus reglas fiscales. Úsalas tal cual; no las recalcules a mano. Si una lista dice que se recortó, usa los totales que trae la respuesta, no la suma de lo que llegó.";

            // Identidad del servidor: el cliente muestra este nombre en sus conexiones MCP.
            o.ServerInfo = new ModelContextProtocol.Protocol.Implementation
            {
                Name = "Control Agent",
                Version = typeof(CatalogoMcp).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    .Split('+')[0] ?? typeof(CatalogoMcp).Assembly.GetName().Version?.ToString(3)
            };
        });

        // Each WithTools or WithPrompts call adds that type's tools or prompts to what the server
        // advertises to clients. A class left out of this chain is not exposed, even if the
        // instructions above mention its tools.
        return constructor
            .WithTools<HerramientasEmpresasMcp>()
            .WithTools<HerramientasCfdiMcp>()
            .WithTools<HerramientasReportesMcp>()
            .WithTools<HerramientasCruceContableMcp>()
            .WithTools<HerramientasValidacionesMcp>()
            .WithTools<HerramientasPendientesMcp>()
            .WithTools<HerramientasAccionesPendientesMcp>()
            .WithTools<HerramientasAnalisisFinancieroMcp>()
            .WithTools<HerramientasHorasMcp>()
            .WithTools<HerramientasContabilizacionMcp>()
            .WithTools<HerramientasDocumentosMcp>()
            .WithTools<HerramientasPortalMcp>()
            .WithPrompts<PromptsDespachoMcp>()
            .WithPrompts<PromptsAnalisisFinancieroMcp>()
            .WithPrompts<PromptsContabilizacionMcp>();
    }
}
