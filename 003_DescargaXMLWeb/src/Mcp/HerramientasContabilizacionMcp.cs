/*
 * Exposes the accounting tools to MCP clients, and every tool follows the same sequence. It first
 * hands the company id to the call context, then checks its own arguments. It then resolves the
 * company through the facade, using the user id read from the "sub" claim, and turns a missing
 * company into an error after calling Rechazar. Only then does it delegate to the facade and
 * serialize the result as one JSON text block, sometimes with an absolute link. Bad input and bad
 * cursors come back as IsError results rather than thrown exceptions. Tools that record work also
 * require a numeric user id, and they return a download link built from the token the facade gives
 * back.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Contabilizacion;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>Herramientas MCP de contabilización (CONTPAQi): lo pendiente, el catálogo, los bancos, la
/// conciliación de estados de cuenta, las pólizas y las altas de terceros. Control Agent no escribe en la
/// contabilidad: entrega TXT que el contador importa.</summary>
[McpServerToolType]
public sealed class HerramientasContabilizacionMcp
{
    /// <summary>
    /// Shared text returned whenever the facade throws CursorMcpInvalidoException. It tells the
    /// client to restart the listing without a cursor instead of retrying the same one.
    /// </summary>
    private const string MensajeCursor =
        "El cursor no es válido o no corresponde a esta consulta. Pide la primera página de nuevo, sin cursor.";

    private readonly FachadaContabilizacionMcp _fachada;
    private readonly EnlacesMcp _enlaces;
    /// <summary>
    /// Gives access to the current request's user. UsuarioId reads the "sub" claim from it on every
    /// call.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    private readonly ContextoLlamadaMcp _contexto;
    /// <summary>
    /// Rango asks this clock, not the system clock, for today. The default month therefore follows
    /// whatever TimeProvider is registered.
    /// </summary>
    private readonly TimeProvider _reloj;

    public HerramientasContabilizacionMcp(FachadaContabilizacionMcp fachada, EnlacesMcp enlaces, IHttpContextAccessor http,
        ContextoLlamadaMcp contexto, TimeProvider reloj)
    {
        _fachada = fachada;
        _enlaces = enlaces;
        _http = http;
        _contexto = contexto;
        _reloj = reloj;
    }

    /// <summary>
    /// The month range is checked before the company lookup, so a malformed month never reaches the
    /// facade. A null limite becomes FachadaContabilizacionMcp.TopeFilas. The facade receives year
    /// and month pairs, not dates.
    /// </summary>
    [McpServerTool(Name = "por_contabilizar", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("CFDI de una empresa que todavía no tienen póliza en su contabilidad, de 1 a 3 meses, con el precedente de cada uno cuando existe, lo que ya va en un TXT generado, la política de contabilización y los avisos. Paginado: sigue cursorSiguiente. Si la empresa tiene varias contabilidades y la respuesta pide elegir base, pregunta cuál. Requiere el id de listar_empresas. Solo lectura.")]
    public async Task<CallToolResult> PorContabilizar(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial aaaa-mm, por ejemplo 2026-03. Por omisión, el mes anterior.")] string? desde = null,
        [Description("Mes final aaaa-mm, incluido. Por omisión, el mes inicial. Como máximo 3 meses.")] string? hasta = null,
        [Description("true para incluir también los CFDI que ya van en un TXT generado. Por omisión, false.")] bool incluir_generados = false,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional.")] string? cursor = null,
        [Description("Renglones por página, de 1 a 200. Por omisión, 200.")] int? limite = null,
        CancellationToken ct = default)
    {
        // This is called before any validation, so the context has the company id even for calls
        // that later return an error.
        _contexto.Empresa(empresa);
        if (!Rango(desde, hasta, out var inicio, out var fin, out var error)) return Error(error!);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        // Any null from the facade is reported as a missing company, whatever the reason it was
        // not returned for this user.
        if (emp is null) return NoExiste(empresa);
        try
        {
            // Texto turns a blank alias or cursor into null and trims the rest, so surrounding
            // spaces never reach the facade.
            var resultado = await _fachada.PorContabilizarAsync(emp, Texto(@base), inicio.Year, inicio.Month,
                fin.Year, fin.Month, incluir_generados, Texto(cursor), limite ?? FachadaContabilizacionMcp.TopeFilas, ct);
            // fin is day 1 of the last month. AddMonths(1).AddDays(-1) moves it to that month's
            // last day, so the first of a 30-day month becomes its 30th, and the report link
            // covers the whole final month.
            return Respuesta(new
            {
                resultado,
                enlace = _enlaces.Absoluto($"/Reportes/Contabilizacion?Filtrado=true&EmpresaIds={empresa}"
                    + $"&FechaInicio={inicio:yyyy-MM-dd}&FechaFin={fin.AddMonths(1).AddDays(-1):yyyy-MM-dd}")
            });
        }
        catch (CursorMcpInvalidoException)
        {
            return Error(MensajeCursor);
        }
    }

    /// <summary>
    /// Takes no month range. Unlike the alias and the cursor, buscar and agrupador are passed as
    /// given, without Texto's trimming or blank-to-null step.
    /// </summary>
    [McpServerTool(Name = "catalogo_cuentas", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Cuentas afectables y vigentes del catálogo contable de una empresa, con código, nombre, código agrupador del SAT, moneda y papel contable. Filtra por texto (código o nombre, sin importar acentos) y por código agrupador. Paginado: sigue cursorSiguiente. Solo lectura.")]
    public async Task<CallToolResult> CatalogoCuentas(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Texto a buscar en el código o el nombre de la cuenta. Opcional.")] string? buscar = null,
        [Description("Código agrupador del SAT o su inicio, por ejemplo 102. Opcional.")] string? agrupador = null,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional.")] string? cursor = null,
        [Description("Renglones por página, de 1 a 200. Por omisión, 200.")] int? limite = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) return NoExiste(empresa);
        try
        {
            var catalogo = await _fachada.CatalogoAsync(emp, Texto(@base), buscar, agrupador, Texto(cursor),
                limite ?? FachadaContabilizacionMcp.TopeFilas, ct);
            return Respuesta(new { catalogo });
        }
        catch (CursorMcpInvalidoException)
        {
            return Error(MensajeCursor);
        }
    }

    /// <summary>
    /// Not paginated, and it has no cursor handling. Whatever the facade throws propagates to the
    /// MCP server.
    /// </summary>
    [McpServerTool(Name = "bancos_empresa", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Bancos de la contabilidad de una empresa que se pueden elegir en una póliza: el menú para que el usuario elija el banco de cada pago cuando no tiene el estado de cuenta. Solo lectura.")]
    public async Task<CallToolResult> BancosEmpresa(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) return NoExiste(empresa);
        var bancos = await _fachada.BancosAsync(emp, Texto(@base), ct);
        return Respuesta(new { bancos });
    }

    /// <summary>
    /// This tool writes, so it needs both a company visible to the user and a numeric user id. The
    /// conciliation is stored under that id.
    /// </summary>
    [McpServerTool(Name = "conciliar_estado_cuenta", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Concilia el estado de cuenta de un banco de un mes contra los CFDI y la contabilidad de la empresa y guarda la conciliación en Control Agent (a nombre del usuario, vía IA). Recibe el código de la cuenta del banco, el año, el mes, los saldos inicial y final y los movimientos (fecha aaaa-mm-dd, descripcion, sentido 0 = cargo o 1 = abono, importe y saldo opcional). Los movimientos ambiguos se le preguntan al usuario y se mandan en decisiones: por número de movimiento (desde 0), esSinSoporte o los uuids elegidos. Si quedan pagos sin movimiento, devuelve un enlace de 24 horas a su Excel. Confirma con el usuario antes de usarla.")]
    public async Task<CallToolResult> ConciliarEstadoCuenta(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Código de la cuenta del banco en el catálogo (de bancos_empresa o catalogo_cuentas).")] string cuenta,
        [Description("Año del estado de cuenta.")] int anio,
        [Description("Mes del estado de cuenta, de 1 a 12.")] int mes,
        [Description("Saldo al inicio del mes.")] decimal saldo_inicial,
        [Description("Saldo al cierre del mes.")] decimal saldo_final,
        [Description("Movimientos del estado de cuenta, en el orden en que aparecen.")] IReadOnlyList<MovimientoEstadoCuenta> movimientos,
        [Description("Decisiones del usuario sobre movimientos ambiguos, por número de movimiento. Opcional.")] IReadOnlyDictionary<int, DecisionConciliacion>? decisiones = null,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        // The account and the month are checked before the company lookup. The year is not
        // range-checked here.
        if (string.IsNullOrWhiteSpace(cuenta)) return Error("Indica el código de la cuenta del banco.");
        if (mes is < 1 or > 12) return Error("El mes debe ser del 1 al 12.");
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        // UsuarioId is read again here. A missing or non-numeric claim is reported the same way as
        // a missing company, and Rechazar is called for it too.
        if (emp is null || UsuarioId() is not int usuarioId) return NoExiste(empresa);

        // The account code is trimmed, and a null movement list becomes an empty one, so the
        // facade always receives a list.
        var estado = new EstadoCuentaExtraido(cuenta.Trim(), anio, mes, saldo_inicial, saldo_final, movimientos ?? []);
        var conciliacion = await _fachada.ConciliarAsync(emp, usuarioId, Texto(@base), estado, decisiones, ct);
        // Descarga returns null when the conciliation has no token, so the link is only present
        // when the facade produced a file.
        return Respuesta(new
        {
            conciliacion,
            enlacePagosSinMovimiento = Descarga(conciliacion.Token)
        });
    }

    /// <summary>
    /// Although marked read-only, it requires a numeric user id, the same as the tools that
    /// generate files.
    /// </summary>
    [McpServerTool(Name = "vista_previa_polizas", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Arma las pólizas pedidas sin generar nada: movimientos con cuenta y papel, faltantes, rechazadas, totales y avisos (por ejemplo, CFDI que ya van en un TXT generado). Cada póliza lleva uuids, tipoPoliza, forma (0 provisión, 1 provisión y pago, 2 pago directo, 3 pago; vacía la decide la regla), fecha (vacía: la del CFDI o la del complemento), concepto, cuentas por papel contable ({codigo, origen, segmento}; origen ia para las que propuso la IA), codigoBanco y repartoGasto. Agrupación: 0 por CFDI, 1 por día, 2 por mes; movimientos: 0 por CFDI, 1 consolidados. Solo lectura.")]
    public async Task<CallToolResult> VistaPreviaPolizas(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Las pólizas a armar.")] IReadOnlyList<PeticionPoliza> polizas,
        [Description("0 por CFDI (por omisión), 1 por día, 2 por mes.")] AgrupacionPolizas agrupacion = AgrupacionPolizas.PorUuid,
        [Description("0 por CFDI (por omisión), 1 consolidados.")] MovimientosPoliza movimientos = MovimientosPoliza.PorCfdi,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null || UsuarioId() is not int usuarioId) return NoExiste(empresa);
        // The null-forgiving operator only affects nullable analysis. A blank alias still reaches
        // PeticionPolizas as null, and a null list of pólizas becomes empty.
        var peticion = new PeticionPolizas(empresa, Texto(@base)!, agrupacion, movimientos, polizas ?? []);
        var vista = await _fachada.VistaPreviaAsync(emp, usuarioId, peticion, ct);
        return Respuesta(new { vista });
    }

    /// <summary>
    /// Builds the same PeticionPolizas as the preview, but adds incluir_generados and returns the
    /// link to the file named by generacion.Token.
    /// </summary>
    [McpServerTool(Name = "generar_polizas_txt", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Arma las pólizas como vista_previa_polizas, registra la generación (a nombre del usuario, vía IA) y deja el TXT para importar en CONTPAQi con un enlace de 24 horas que debes darle al contador. Los CFDI que ya van en un TXT generado se omiten salvo con incluir_generados. Genera solo con la confirmación del contador.")]
    public async Task<CallToolResult> GenerarPolizasTxt(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Las pólizas a generar, igual que en vista_previa_polizas.")] IReadOnlyList<PeticionPoliza> polizas,
        [Description("0 por CFDI (por omisión), 1 por día, 2 por mes.")] AgrupacionPolizas agrupacion = AgrupacionPolizas.PorUuid,
        [Description("0 por CFDI (por omisión), 1 consolidados.")] MovimientosPoliza movimientos = MovimientosPoliza.PorCfdi,
        [Description("true para volver a incluir CFDI que ya van en un TXT generado. Por omisión, false.")] bool incluir_generados = false,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null || UsuarioId() is not int usuarioId) return NoExiste(empresa);
        var peticion = new PeticionPolizas(empresa, Texto(@base)!, agrupacion, movimientos, polizas ?? []);
        var generacion = await _fachada.GenerarTxtAsync(emp, usuarioId, peticion, incluir_generados, ct);
        return Respuesta(new
        {
            generacion,
            enlace = Descarga(generacion.Token)
        });
    }

    /// <summary>
    /// Uses the same default range as PorContabilizar. The facade receives dates here rather than
    /// year and month pairs.
    /// </summary>
    [McpServerTool(Name = "altas_por_hacer", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Terceros (clientes y proveedores) de los CFDI de 1 a 3 meses que faltan en el catálogo o en el padrón de la contabilidad, con el paso que les toca (cuentas o padron), la subcuenta propuesta y los menús de cuentas superiores para colgarlos. Muestra cada cuenta con código y nombre. Paginado: sigue cursorSiguiente. Solo lectura.")]
    public async Task<CallToolResult> AltasPorHacer(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial aaaa-mm. Por omisión, el mes anterior.")] string? desde = null,
        [Description("Mes final aaaa-mm, incluido. Por omisión, el mes inicial.")] string? hasta = null,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional.")] string? cursor = null,
        [Description("Renglones por página, de 1 a 200. Por omisión, 200.")] int? limite = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        if (!Rango(desde, hasta, out var inicio, out var fin, out var error)) return Error(error!);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) return NoExiste(empresa);
        try
        {
            // inicio is already day 1 of the first month. The end is moved to the last day of the
            // final month, so the whole month is included.
            var altas = await _fachada.AltasPorHacerAsync(emp, Texto(@base), inicio,
                fin.AddMonths(1).AddDays(-1), Texto(cursor), limite ?? FachadaContabilizacionMcp.TopeFilas, ct);
            return Respuesta(new { altas });
        }
        catch (CursorMcpInvalidoException)
        {
            return Error(MensajeCursor);
        }
    }

    /// <summary>
    /// Needs no user id beyond the company lookup. The step name is normalized by Paso, and a null
    /// list of terceros becomes empty.
    /// </summary>
    [McpServerTool(Name = "vista_previa_altas", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Vista previa de un paso de altas sin generar nada: paso cuentas (subcuentas nuevas) o padron (terceros en el padrón). Cada tercero lleva rfc, papel (0 cliente, 1 proveedor) y, según el caso, cuentaSuperior, nombre, cuentaExistente, tipoOperacion, codigoPostal y cuenta (de altas_por_hacer). Solo lectura.")]
    public async Task<CallToolResult> VistaPreviaAltas(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("cuentas o padron.")] string paso,
        [Description("Los terceros a dar de alta.")] IReadOnlyList<TerceroAlta> terceros,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) return NoExiste(empresa);
        var peticion = new PeticionAltas(empresa, Texto(@base)!, Paso(paso), terceros ?? []);
        var altas = await _fachada.VistaPreviaAltasAsync(emp, peticion, ct);
        return Respuesta(new { altas });
    }

    /// <summary>
    /// Requires a numeric user id, because the generation is recorded under it.
    /// </summary>
    [McpServerTool(Name = "generar_altas_txt", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Genera el TXT de un paso de altas (cuentas o padron) para importar en CONTPAQi, registra la generación (a nombre del usuario, vía IA) y devuelve un enlace de 24 horas que debes darle al contador. Primero el paso cuentas; el del padrón solo cuando las cuentas ya están en la contabilidad. Genera solo con la confirmación del contador.")]
    public async Task<CallToolResult> GenerarAltasTxt(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("cuentas o padron.")] string paso,
        [Description("Los terceros a dar de alta, igual que en vista_previa_altas.")] IReadOnlyList<TerceroAlta> terceros,
        [Description("Alias de la contabilidad, cuando la respuesta pide elegirla. Opcional.")] string? @base = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        var emp = await _fachada.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null || UsuarioId() is not int usuarioId) return NoExiste(empresa);
        var peticion = new PeticionAltas(empresa, Texto(@base)!, Paso(paso), terceros ?? []);
        var altas = await _fachada.GenerarAltasAsync(emp, usuarioId, peticion, ct);
        // Resultado may be null, and then the link is null as well.
        return Respuesta(new
        {
            altas,
            enlace = Descarga(altas.Resultado?.Token)
        });
    }

    /// <summary>
    /// Meses aaaa-mm. Sin mes inicial, el mes anterior al de hoy; sin mes final, el inicial. Los dos
    /// salen como el día 1 de su mes.
    /// </summary>
    private bool Rango(string? desde, string? hasta, out DateOnly inicio, out DateOnly fin, out string? error)
    {
        // Today is taken from the injected clock's local time. The default start is day 1 of the
        // previous month: in month 1, AddMonths(-1) gives month 12 of the previous year.
        var hoy = DateOnly.FromDateTime(_reloj.GetLocalNow().DateTime);
        inicio = new DateOnly(hoy.Year, hoy.Month, 1).AddMonths(-1);
        // Assigning every out parameter here keeps them defined on each return path, including the
        // early false returns.
        fin = inicio;
        error = null;
        if (!string.IsNullOrWhiteSpace(desde) && !Mes(desde, out inicio))
        {
            error = "El mes inicial debe tener formato aaaa-mm, por ejemplo 2026-03.";
            return false;
        }
        // fin is reset after desde is parsed, so an omitted hasta follows the given desde rather
        // than the default month. Order and span are not checked here.
        fin = inicio;
        if (!string.IsNullOrWhiteSpace(hasta) && !Mes(hasta, out fin))
        {
            error = "El mes final debe tener formato aaaa-mm, por ejemplo 2026-03.";
            return false;
        }
        return true;
    }

    private static bool Mes(string texto, out DateOnly mes)
    {
        // The format has no day, so the parsed value falls on day 1 of its month. On failure the
        // out value is default and the caller's error message is used.
        var ok = DateTime.TryParseExact(texto.Trim(), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d);
        mes = ok ? DateOnly.FromDateTime(d) : default;
        return ok;
    }

    /// <summary>El paso en minúsculas y sin espacios; el servicio rechaza lo que no sea cuentas o padron.</summary>
    private static string Paso(string? paso) => (paso ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Null, empty or whitespace gives null. Anything else is trimmed.
    /// </summary>
    private static string? Texto(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    /// <summary>Enlace absoluto de descarga de un archivo guardado por token, o null sin token.</summary>
    private string? Descarga(string? token) =>
        token is null ? null : _enlaces.Absoluto($"/Contabilizacion/DescargarTxt?id={Uri.EscapeDataString(token)}");

    /// <summary>
    /// Calls Rechazar on the call context before returning the error, so every not-found path
    /// reports the rejected company the same way.
    /// </summary>
    private CallToolResult NoExiste(int empresa)
    {
        _contexto.Rechazar(empresa);
        return Error("La empresa no existe.");
    }

    /// <summary>
    /// Null when there is no HttpContext, no "sub" claim, or the value is not an integer.
    /// </summary>
    private int? UsuarioId() => int.TryParse(_http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The whole object is serialized into one text block. The result carries no separate
    /// structured content.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }]
    };

    /// <summary>
    /// IsError marks a tool-level failure that the client can read and act on, instead of a
    /// protocol error.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }]
    };
}
