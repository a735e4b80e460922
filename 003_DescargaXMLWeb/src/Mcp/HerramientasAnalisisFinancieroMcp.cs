/*
 * Exposes read-only MCP tools for one company's financial analysis: financial statements, an
 * accounting review, account balances, account movements, a fixed method guide, a fiscal-situation
 * report and a link to a generated Word document. Every tool except the guide follows the same
 * path. It records the company in the call context and resolves it for the user taken from the
 * "sub" claim; a null result means rejecting the company and answering "La empresa no existe.". It
 * then validates period, comparison, page size or filters through the private helpers, calls the
 * query that produces the figures, and maps the result into a dictionary of anonymous objects.
 * Respuesta serializes that dictionary as one JSON text block without its null entries, while
 * Error returns plain text flagged as an error.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Word;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas MCP del análisis financiero con la IA: informe de situación fiscal y, después,
/// reporte contable, revisión contable y Word.
/// Siempre solo lectura: reciben las cifras ya calculadas por Core y no las recalculan.
/// </summary>
[McpServerToolType]
public sealed class HerramientasAnalisisFinancieroMcp(
    FachadaAnalisisFinancieroMcp analisis, FachadaSituacionFiscalMcp situacion,
    IHttpContextAccessor http, ContextoLlamadaMcp contexto, EnlacesMcp enlaces, TimeProvider reloj,
    ServicioWordAnalisis word)
{
    /// <summary>
    /// Facade whose EmpresaAsync is called first by every data tool; it also serves statements,
    /// review, balances and movements.
    /// </summary>
    private readonly FachadaAnalisisFinancieroMcp _analisis = analisis;
    /// <summary>
    /// Used only by SituacionFiscal to build the fiscal report after the company lookup has
    /// succeeded.
    /// </summary>
    private readonly FachadaSituacionFiscalMcp _situacion = situacion;
    /// <summary>
    /// Gives access to the current HTTP request, from which UsuarioId reads the "sub" claim.
    /// </summary>
    private readonly IHttpContextAccessor _http = http;
    /// <summary>
    /// Told the company of each call before the lookup, and told to reject it whenever the lookup
    /// or the fiscal report comes back null.
    /// </summary>
    private readonly ContextoLlamadaMcp _contexto = contexto;
    /// <summary>
    /// Turns site-relative paths into absolute links for declarations, constancias, the cruce
    /// report and the Word download.
    /// </summary>
    private readonly EnlacesMcp _enlaces = enlaces;
    /// <summary>
    /// Supplies the current local time used to default periods and the cut-off month to the
    /// previous month.
    /// </summary>
    private readonly TimeProvider _reloj = reloj;
    /// <summary>
    /// Prepares the Word report and returns either errors or a token with expiry and adjustment
    /// effects; used only by GenerarReporteWord.
    /// </summary>
    private readonly ServicioWordAnalisis _word = word;

    // Las cifras de este reporte provienen de los reportes contables de CONTPAQi: el servidor
    // solo lee y calcula, nunca escribe en esa contabilidad. El sufijo "si se registraran" lo
    // pone el servidor en la propuesta; aquí se dice de dónde salen los números.
    private const string FuenteContabilidad =
        "Cifras de la contabilidad de CONTPAQi (solo lectura), calculadas por Control Agent; no se recalculan en la respuesta.";

    /// <summary>
    /// Returned by SaldosContables and MovimientosCuenta when the facade throws
    /// CursorMcpInvalidoException for the cursor they passed in.
    /// </summary>
    private const string MensajeCursor =
        "El cursor no es válido o no corresponde a esta consulta. Pide la primera página de nuevo, sin cursor.";

    /// <summary>
    /// Source label attached only to situacion_fiscal responses, whose data comes from stored
    /// records rather than the accounting figures.
    /// </summary>
    private const string FuenteControlAgent =
        "Datos guardados en Control Agent (constancia, opiniones, declaraciones, EFOS, validaciones, pendientes y cruce); no se recalculan.";

    /// <summary>
    /// The attribute flags tell MCP clients the tool reads only, gives the same answer for the same
    /// input and touches no outside system; the Description is the text the model reads to decide
    /// how to call it.
    /// </summary>
    [McpServerTool(Name = "estados_financieros", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Balance general y estado de resultados (del periodo y acumulado) de una empresa, con razones " +
        "financieras, avisos y la contabilidad usada. Las cifras vienen de la contabilidad de CONTPAQi " +
        "(solo lectura) y Control Agent no las recalcula en la respuesta. Periodo en aaaa-mm (desde y hasta; " +
        "por omisión, el mes anterior al actual; máximo 24 meses). Comparativo: ninguno (por omisión), " +
        "anio_anterior (el mismo periodo del año anterior) o explicito (con desde_comp y hasta_comp). Si la " +
        "empresa tiene varias contabilidades con saldos del mismo ejercicio y ninguna es la del ADD, la " +
        "respuesta no trae cifras: lista las bases y hay que volver a pedirla con base. Las razones sin " +
        "cálculo posible dicen por qué. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> EstadosFinancieros(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial, aaaa-mm (por ejemplo 2026-04). Opcional; por omisión, el mes anterior al actual.")] string? desde = null,
        [Description("Mes final, aaaa-mm, incluido. Opcional; por omisión, el mes inicial.")] string? hasta = null,
        [Description("ninguno (por omisión), anio_anterior o explicito.")] string? comparativo = null,
        [Description("Solo con comparativo explicito: mes inicial del comparativo, aaaa-mm.")] string? desde_comp = null,
        [Description("Solo con comparativo explicito: mes final del comparativo, aaaa-mm.")] string? hasta_comp = null,
        [Description("Alias de la contabilidad (ct…) a usar, de las bases que indique una respuesta anterior. Opcional.")] string? baseAlias = null,
        CancellationToken ct = default)
    {
        // The company is recorded in the call context before it is known to exist, so a failed
        // lookup can then be marked with Rechazar.
        _contexto.Empresa(empresa);
        // Lookup is scoped to the calling user; a null user id is passed through as is.
        var emp = await _analisis.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) { _contexto.Rechazar(empresa); return Error("La empresa no existe."); }

        // Period validation happens after the lookup, so an unknown company is reported before a
        // malformed period.
        if (!PeriodoPedido(desde, hasta, out var rango, out var error)) return Error(error!);
        // Only the comparison mode is parsed here; its months are read below, and only in explicit
        // mode.
        if (!ComparativoPedido(comparativo, out var modo, out var errorComparativo)) return Error(errorComparativo!);
        RangoMeses? periodoComparativo = null;
        // For anio_anterior no range is built here; the facade derives it, and the response
        // reports it from resultado.Comparativo.
        if (modo == ModoComparativo.Explicito)
        {
            // Uses RangoMeses.Leer directly rather than PeriodoPedido, so desde_comp and
            // hasta_comp have no default and both must be given.
            periodoComparativo = RangoMeses.Leer(desde_comp, hasta_comp);
            if (!periodoComparativo.HasValue || !periodoComparativo.Value.EsValido)
                return Error("El comparativo explícito requiere desde_comp y hasta_comp en formato aaaa-mm, de 1 a 24 meses.");
        }

        // Texto turns a blank baseAlias into null, which lets the facade choose the accounting
        // base on its own.
        var solicitud = new SolicitudEstadosFinancieros(rango, modo, periodoComparativo, Texto(baseAlias));
        var resultado = await _analisis.EstadosAsync(emp, UsuarioId(), solicitud, ct);

        // These keys are always built; null values such as an absent comparison or empty base
        // lists are later removed by Respuesta, so the client sees no key instead of null.
        var datos = new Dictionary<string, object?>
        {
            ["empresaId"] = empresa,
            ["periodo"] = new { desde = rango.DesdeTexto, hasta = rango.HastaTexto },
            ["comparativo"] = resultado.Comparativo is { } comp
                ? new { desde = comp.DesdeTexto, hasta = comp.HastaTexto } : null,
            ["estado"] = CodigosCruceMcp.Codigo(resultado.Estado),
            ["mensaje"] = resultado.Mensaje,
            ["baseUsada"] = resultado.BaseUsada,
            ["basesPorEjercicio"] = resultado.BasesPorEjercicio.Count == 0 ? null
                : resultado.BasesPorEjercicio.OrderBy(kv => kv.Key)
                    .Select(kv => new { ejercicio = kv.Key, alias = kv.Value }),
            ["basesParaElegir"] = Bases(resultado.BasesParaElegir),
            ["avisos"] = resultado.Avisos.Select(a => a.Texto).ToList(),
            ["fuente"] = FuenteContabilidad,
        };
        // Without figures, for example when several bases compete and none is chosen, only the
        // header keys, bases and notices are returned.
        if (resultado.TieneCifras)
        {
            // The null-forgiving accesses rely on TieneCifras meaning the three statements are
            // present.
            datos["balance"] = Secciones(resultado.Balance!.Secciones, resultado.Balance.Totales);
            datos["resultadosPeriodo"] = Secciones(resultado.ResultadosPeriodo!.Secciones, resultado.ResultadosPeriodo.Totales);
            datos["resultadosAcumulado"] = Secciones(resultado.ResultadosAcumulado!.Secciones, resultado.ResultadosAcumulado.Totales);
            // Each ratio carries its value and reason for both periods, so a ratio that cannot be
            // computed shows a null value with its motive instead of a number.
            datos["razones"] = resultado.Razones.Select(x => new
            {
                clave = x.Clave, nombre = x.Nombre, unidad = x.Unidad, formula = x.Formula,
                actual = Razon(x.Actual), comparativo = x.Comparativo is { } a ? Razon(a) : null,
            });
        }
        // Serialized with the shared options; keys keep the casing written here because dictionary
        // keys are not renamed by the Web defaults.
        return Respuesta(datos);
    }

    /// <summary>
    /// Review results are capped at 200 findings per response; the cap is applied below after
    /// sorting.
    /// </summary>
    [McpServerTool(Name = "revision_contable", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Revisión contable de una empresa en un periodo: hallazgos (los graves primero) con su " +
        "criterio, la cuenta, el importe y la explicación, más los criterios revisados y los avisos. Las " +
        "cifras vienen de la contabilidad de CONTPAQi (solo lectura) y Control Agent no las recalcula. Periodo " +
        "en aaaa-mm (desde y hasta; por omisión, el mes anterior al actual; máximo 24 meses). Hasta 200 " +
        "hallazgos por respuesta. Un hallazgo es algo que conviene revisar, no una conclusión fiscal. Solo " +
        "lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> RevisionContable(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial, aaaa-mm. Opcional; por omisión, el mes anterior al actual.")] string? desde = null,
        [Description("Mes final, aaaa-mm, incluido. Opcional; por omisión, el mes inicial.")] string? hasta = null,
        [Description("Alias de la contabilidad (ct…) a usar, de las bases que indique una respuesta anterior. Opcional.")] string? baseAlias = null,
        CancellationToken ct = default)
    {
        // Same company recording and lookup sequence as every other data tool.
        _contexto.Empresa(empresa);
        var emp = await _analisis.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) { _contexto.Rechazar(empresa); return Error("La empresa no existe."); }

        // The review takes no comparison; only the period and the optional base are forwarded.
        if (!PeriodoPedido(desde, hasta, out var rango, out var error)) return Error(error!);
        var resultado = await _analisis.RevisionAsync(emp, UsuarioId(), rango, Texto(baseAlias), ct);

        // Sorting on the boolean puts false (grave) before true, and OrderBy is stable, so with
        // findings A(review), B(grave), C(review) the order becomes B, A, C, keeping the facade's
        // order within each group.
        var hallazgos = resultado.Hallazgos
            .OrderBy(h => h.Gravedad != GravedadHallazgo.Grave)
            .Select(h => new
            {
                gravedad = h.Gravedad == GravedadHallazgo.Grave ? "grave" : "a_revisar",
                criterio = h.Criterio, baseAlias = h.Base, cuenta = h.CuentaCodigo,
                nombreCuenta = h.CuentaNombre, importe = h.Importe, periodo = h.Periodo,
                explicacion = h.Explicacion,
            })
            .ToList();
        // Header keys mirror estados_financieros without the comparison or per-year bases.
        var datos = new Dictionary<string, object?>
        {
            ["empresaId"] = empresa,
            ["periodo"] = new { desde = rango.DesdeTexto, hasta = rango.HastaTexto },
            ["estado"] = CodigosCruceMcp.Codigo(resultado.Estado),
            ["mensaje"] = resultado.Mensaje,
            ["baseUsada"] = resultado.BaseUsada,
            ["basesParaElegir"] = Bases(resultado.BasesParaElegir),
            ["avisos"] = resultado.Avisos.Select(a => a.Texto).ToList(),
            ["fuente"] = FuenteContabilidad,
        };
        // When the review did not run, the response carries only the header, message and notices,
        // with no finding counts.
        if (resultado.Revisada)
        {
            // The count is taken before the cut, so with 250 findings hallazgosTotal is 250, 200
            // findings are listed and recortado is true.
            datos["hallazgosTotal"] = hallazgos.Count;
            datos["hallazgos"] = hallazgos.Take(200);
            datos["recortado"] = hallazgos.Count > 200;
            // Per-criterion summary, listing every rule checked with its severity and number of
            // findings, including criteria with none.
            datos["criterios"] = resultado.Criterios.Select(c => new
            {
                clave = c.Clave, nombre = c.Nombre, gravedad = c.Gravedad, hallazgos = c.Hallazgos,
            });
        }
        // Same serialization path as the other tools.
        return Respuesta(datos);
    }

    /// <summary>
    /// Balances are paged through an opaque cursor with up to 200 accounts per call.
    /// </summary>
    [McpServerTool(Name = "saldos_contables", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Saldo al corte de las cuentas que pidas, con el arrastre del ejercicio anterior cuando la " +
        "cuenta no tuvo movimientos en el año. Elige las cuentas con uno solo de estos filtros: cuentas " +
        "(códigos, con o sin guiones), rango_desde y rango_hasta (códigos) o agrupador (código SAT, por " +
        "ejemplo 101 o 201.01). Cada cuenta trae su código formateado, nombre, tipo, naturaleza " +
        "(deudora o acreedora) y su saldo en el sentido de esa naturaleza, como CONTPAQi. Corte en " +
        "aaaa-mm (por omisión, el mes anterior al actual; diciembre usa el cierre del periodo 13). Hasta 200 " +
        "cuentas por llamada; si hay más, trae cursorSiguiente: pásalo tal cual. Las cifras vienen de la " +
        "contabilidad de CONTPAQi (solo lectura) y no se recalculan. Solo lectura. Usa las cifras tal como " +
        "vienen; no las recalcules.")]
    public async Task<CallToolResult> SaldosContables(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes de corte, aaaa-mm. Opcional; por omisión, el mes anterior al actual.")] string? hasta = null,
        [Description("Códigos de cuenta, con o sin guiones. Filtro 1 de 3. Opcional.")] string?[]? cuentas = null,
        [Description("Primer código de un rango de cuentas (filtro 2 de 3; va con rango_hasta). Opcional.")] string? rango_desde = null,
        [Description("Último código de un rango de cuentas (filtro 2 de 3; va con rango_desde). Opcional.")] string? rango_hasta = null,
        [Description("Código de agrupador SAT, por ejemplo 101 o 201.01 (filtro 3 de 3). Opcional.")] string? agrupador = null,
        [Description("Alias de la contabilidad (ct…) a usar, de las bases que indique una respuesta anterior. Opcional.")] string? baseAlias = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional; sin él, la primera página.")] string? cursor = null,
        [Description("Cuentas por página, de 1 a 200. Opcional; por omisión, 200.")] int? limite = null,
        CancellationToken ct = default)
    {
        // Company recording and lookup come first, before any filter is checked.
        _contexto.Empresa(empresa);
        var emp = await _analisis.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) { _contexto.Rechazar(empresa); return Error("La empresa no existe."); }

        // Blank or null codes are dropped and the rest trimmed, so ["  ", null] leaves an empty
        // list.
        var limpias = cuentas?
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .ToList();
        // An empty list is treated as no account filter at all, so it does not count toward the
        // one-filter rule.
        if (limpias is { Count: 0 }) limpias = null;
        // A range counts as requested when either end is present, even if only one is given; the
        // missing end is rejected below.
        var hayRango = rango_desde is not null || rango_hasta is not null;

        // Exactly one of the three filters must be active; for example, codes plus agrupador gives
        // 2 and is rejected.
        var filtros = (limpias is null ? 0 : 1) + (hayRango ? 1 : 0) + (agrupador is null ? 0 : 1);
        if (filtros == 0) return Error("Indica cuentas, un rango (rango_desde y rango_hasta) o un agrupador.");
        if (filtros > 1) return Error("Usa un solo filtro: cuentas, rango o agrupador.");
        // Blank range ends are reported separately from the count check, which only looks at null.
        if (hayRango && (string.IsNullOrWhiteSpace(rango_desde) || string.IsNullOrWhiteSpace(rango_hasta)))
            return Error("El rango necesita rango_desde y rango_hasta.");

        // Page size is checked before the cut-off month, so a bad limit is the first error
        // reported.
        if (!Limite(limite, out var tope, out var errorLimite)) return Error(errorLimite!);
        // The cut-off month uses the injected clock only when hasta is blank; otherwise the text
        // is parsed.
        if (!Mes(hasta, _reloj.GetLocalNow().DateTime, out var mes, out var errorMes)) return Error(errorMes!);

        // Range ends and agrupador are trimmed here, while account codes were already trimmed
        // above.
        var filtro = new FiltroSaldosMcp(limpias, rango_desde?.Trim(), rango_hasta?.Trim(), agrupador?.Trim());
        SaldosContablesMcp resultado;
        try
        {
            // Only year and month of the parsed cut-off are forwarded; the day is always 1 from
            // parsing or from the default.
            resultado = await _analisis.SaldosAsync(emp, mes.Year, mes.Month, filtro,
                Texto(baseAlias), Cursor(cursor), tope, ct);
        }
        catch (CursorMcpInvalidoException)
        {
            // An invalid or mismatched cursor becomes a plain error telling the caller to start
            // again without cursor.
            return Error(MensajeCursor);
        }

        // The base status lives in resultado.Base, shared with the movements tool, while the
        // cut-off label comes from the result itself.
        var datos = new Dictionary<string, object?>
        {
            ["empresaId"] = empresa,
            ["corte"] = resultado.Corte,
            ["estado"] = CodigosCruceMcp.Codigo(resultado.Base.Estado),
            ["mensaje"] = resultado.Base.Mensaje,
            ["baseUsada"] = resultado.Base.Alias,
            ["basesParaElegir"] = Bases(resultado.Base.BasesParaElegir),
            ["avisos"] = resultado.Base.Avisos.Select(a => a.Texto).Concat(resultado.Avisos).ToList(),
            ["fuente"] = FuenteContabilidad,
        };
        // Account data is added only when the base was resolved; otherwise the caller gets the
        // bases to choose from.
        if (resultado.Base.Ok)
        {
            datos["total"] = resultado.Total;
            // Naturaleza is reduced from the Deudora flag to two words, and the balance is given
            // in that sense as returned by the facade.
            datos["cuentas"] = resultado.Cuentas.Select(c => new
            {
                codigo = c.Codigo, nombre = c.Nombre, tipo = c.Tipo,
                naturaleza = c.Deudora ? "deudora" : "acreedora",
                agrupador = c.Agrupador,
                esMayor = c.EsMayor,
                saldoInicialAnio = c.SaldoInicialAnio,
                saldoAlCorte = c.SaldoAlCorte,
                arrastrado = c.Arrastrado,
                anioOrigen = c.AnioOrigen,
            });
            // On the last page this is null and Respuesta removes the key, so its absence means
            // there is nothing more to fetch.
            datos["cursorSiguiente"] = resultado.CursorSiguiente;
        }
        // Same serialization path as the other tools.
        return Respuesta(datos);
    }

    /// <summary>
    /// Movements of a single account, paged like saldos_contables.
    /// </summary>
    [McpServerTool(Name = "movimientos_cuenta", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Movimientos de una cuenta en un periodo, con su póliza (tipo y folio), fecha, " +
        "periodo, cargo o abono, importe, concepto y referencia. Periodo en aaaa-mm (desde y hasta; por " +
        "omisión, el mes anterior al actual; máximo 24 meses). Hasta 200 movimientos por llamada; si hay " +
        "más, trae cursorSiguiente: pásalo tal cual. Las cifras vienen de la contabilidad de CONTPAQi " +
        "(solo lectura) y no se recalculan. Solo lectura. Usa las cifras tal como vienen; no las " +
        "recalcules.")]
    public async Task<CallToolResult> MovimientosCuenta(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Código de la cuenta, con o sin guiones (por ejemplo 1100-001 o 11000001).")] string? cuenta = null,
        [Description("Mes inicial, aaaa-mm. Opcional; por omisión, el mes anterior al actual.")] string? desde = null,
        [Description("Mes final, aaaa-mm, incluido. Opcional; por omisión, el mes inicial.")] string? hasta = null,
        [Description("Alias de la contabilidad (ct…) a usar, de las bases que indique una respuesta anterior. Opcional.")] string? baseAlias = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional; sin él, la primera página.")] string? cursor = null,
        [Description("Movimientos por página, de 1 a 200. Opcional; por omisión, 200.")] int? limite = null,
        CancellationToken ct = default)
    {
        // Company recording and lookup come first.
        _contexto.Empresa(empresa);
        var emp = await _analisis.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) { _contexto.Rechazar(empresa); return Error("La empresa no existe."); }

        // The account is required here even though the parameter is optional, so a missing code
        // gives a specific message rather than a facade error.
        if (string.IsNullOrWhiteSpace(cuenta)) return Error("Indica el código de la cuenta.");
        // Period validation runs before the page-size check, so a bad period is reported first.
        if (!PeriodoPedido(desde, hasta, out var rango, out var error)) return Error(error!);
        if (!Limite(limite, out var tope, out var errorLimite)) return Error(errorLimite!);

        MovimientosCuentaMcp resultado;
        try
        {
            // The account code is passed as given, without trimming; the facade is responsible for
            // matching codes with or without dashes.
            resultado = await _analisis.MovimientosAsync(emp, cuenta, rango, Texto(baseAlias),
                Cursor(cursor), tope, ct);
        }
        catch (CursorMcpInvalidoException)
        {
            // Same cursor handling as saldos_contables.
            return Error(MensajeCursor);
        }

        // A message from the movements query, such as an unknown account, takes priority over the
        // base message.
        var datos = new Dictionary<string, object?>
        {
            ["empresaId"] = empresa,
            ["periodo"] = new { desde = rango.DesdeTexto, hasta = rango.HastaTexto },
            ["estado"] = CodigosCruceMcp.Codigo(resultado.Base.Estado),
            ["mensaje"] = resultado.Mensaje ?? resultado.Base.Mensaje,
            ["baseUsada"] = resultado.Base.Alias,
            ["basesParaElegir"] = Bases(resultado.Base.BasesParaElegir),
            ["avisos"] = resultado.Base.Avisos.Select(a => a.Texto).ToList(),
            ["fuente"] = FuenteContabilidad,
        };
        // Both a resolved base and a found account are required; an unknown account leaves only
        // header, message and notices.
        if (resultado.Base.Ok && resultado.Codigo is not null)
        {
            // The account is echoed back with the code and name the facade resolved.
            datos["cuenta"] = new { codigo = resultado.Codigo, nombre = resultado.Nombre };
            datos["total"] = resultado.Total;
            // Movement dates are nullable and are written as yyyy-MM-dd in invariant culture, or
            // left out when null.
            datos["movimientos"] = resultado.Movimientos.Select(m => new
            {
                poliza = m.Poliza,
                fecha = m.Fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                periodo = m.Periodo,
                tipo = m.EsCargo ? "cargo" : "abono",
                importe = m.Importe, concepto = m.Concepto,
                conceptoPoliza = m.ConceptoPoliza, referencia = m.Referencia,
            });
            // Null on the last page, so the key disappears through Respuesta.
            datos["cursorSiguiente"] = resultado.CursorSiguiente;
        }
        // Same serialization path as the other tools.
        return Respuesta(datos);
    }

    /// <summary>
    /// Takes no parameters and consults no company or context; it returns a constant raw string
    /// whose common indentation, matching the closing quotes, is stripped by the compiler.
    /// </summary>
    [McpServerTool(Name = "guia_analisis_financiero", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Guía del análisis financiero: el método que sigue la IA con el contador (pasos, secciones " +
        "del reporte, reglas de fuentes y ajustes, criterios de la revisión contable). Léela antes de un " +
        "análisis financiero y antes de generar el Word. No consulta datos de ninguna empresa. Solo lectura.")]
    public string GuiaAnalisisFinanciero() => """
        Guía del análisis financiero con Control Agent.

        Para quién y qué es
        El análisis es un borrador de trabajo para el contador que usa Control Agent. No es un dictamen ni un documento final: el contador lo revisa, decide qué entra y termina el documento que entrega a su cliente. Trátalo como borrador en cada entrega.

        Pasos, en este orden
        1. Confirma la empresa (id de `listar_empresas`) y el periodo: mes inicial (desde) y mes final (hasta), en aaaa-mm. Pregunta si quiere comparativo: ninguno, el mismo periodo del año anterior (anio_anterior) o un rango explícito. Si no da el periodo, propón el mes anterior al actual y dilo.
        2. Llama a `situacion_fiscal` con la empresa y el periodo.
        3. Llama a `estados_financieros` con el mismo periodo y comparativo. Si la respuesta trae basesParaElegir, pregúntale al contador qué base usar y vuelve a llamar con baseAlias. No elijas tú la base.
        4. Llama a `revision_contable` con el mismo periodo.
        5. Si hace falta cruzar CFDI contra pólizas, llama a `cruce_contable` con la sección resumen. Pide las demás secciones solo si el contador las necesita.
        6. Presenta al contador un borrador por secciones (abajo), con los puntos graves primero, y termina con sus preguntas.
        7. Atiende lo que pida el contador. Para revisiones a pedido usa `saldos_contables` (saldos al corte por cuenta, rango o agrupador) y `movimientos_cuenta` (movimientos de una cuenta; si trae cursorSiguiente, sigue hasta terminar). Lo que encuentres entra como hallazgo "a pedido del contador".
        8. Cuando el contador apruebe el borrador, confirma con él y llama a `generar_reporte_word` con sus textos: narrativa por sección, hallazgos a pedido, ajustes propuestos, notas del contador y preguntas. No le mandes cifras; el servidor las calcula. Entrégale el enlace que devuelve.

        Secciones del reporte, en este orden
        1. Resumen: lo más importante, en pocas líneas, con los puntos graves primero.
        2. Situación fiscal: opiniones SAT e IMSS (fecha, sentido y vigencia), constancia, declaraciones presentadas y faltantes, proveedores en la lista 69-B, validaciones y pendientes abiertos.
        3. Estados financieros: balance general y estado de resultados, del periodo y acumulado, con comparativo y variación, tal como los devuelve `estados_financieros`.
        4. Razones financieras: liquidez, endeudamiento, rentabilidad y actividad, con su fórmula.
        5. Calidad de la información: hallazgos de `revision_contable`, cuadre y cruce con CFDI.
        6. Ajustes propuestos y notas del contador.
        7. Preguntas abiertas para el contador: todo lo que no pudiste confirmar.

        Reglas
        - Cifras: no las recalcules, no las sumes, no las redondees ni las transcribas a mano. Vienen de Control Agent y de la contabilidad de CONTPAQi (solo lectura). Usa las que devuelve la herramienta, con su periodo y sus avisos.
        - Fuente: cita de dónde sale cada afirmación con una etiqueta: contabilidad, SAT/IMSS (documentos guardados), XML (CFDI), cruce (cruce_contable) o "dicho por el contador".
        - Lo que no puedas confirmar con las herramientas va como pregunta al contador, no como afirmación.
        - Aclaraciones: si el contador explica una cifra o un hallazgo (por ejemplo, que el saldo negativo de bancos son cheques en tránsito), inclúyelo como nota "dicho por el contador" junto a la cifra. No cambies la cifra ni la presentes como dato del sistema.
        - Error real: si el contador confirma un error en los libros, lo corrige en CONTPAQi y pide volver a generar el análisis. Los estados siempre son los de los libros.
        - Ajuste propuesto: lo que no se corrige en ese momento va como ajuste propuesto, con cuenta, cargo o abono, importe y motivo. Un ajuste no altera los estados financieros. Los importes los da el contador.
        - Relaciona hallazgos cuando ayude (por ejemplo, bancos en negativo con CFDI pagados sin póliza), pero propone las causas probables como preguntas, nunca como conclusión.
        - Sin promesas fiscales: no escribas frases que prometan resultados ante el SAT o el IMSS (no habrá sanciones, no hay riesgos) ni "todo está bien". No redactes como dictamen ni como opinión de cumplimiento.
        - Graves primero: en el resumen, en la calidad de la información y en las preguntas, los puntos graves van antes que los que hay que revisar.
        - Avisos: si una respuesta trae avisos (bases, cuadre, cifras sin clasificar), dilos junto a la cifra que afectan.
        - Si una herramienta responde "La empresa no existe.", dilo tal cual y no completes datos de esa empresa.
        - En la conversación tutea al contador. En los textos del Word escribe impersonal y profesional: lo lee el cliente del contador.

        Criterios de `revision_contable`
        Graves:
        - Saldo contrario a la naturaleza: en efectivo e inventario, por subcuenta; en clientes y proveedores, por cuenta de mayor. En las demás cuentas, a revisar.
        - Cuenta de cuadre con movimientos en el ejercicio. CONTPAQi advierte que con ella la información pudiera no ser correcta.
        - Capital contable negativo. Es una situación de la empresa que hay que atender con el cliente, no un error de captura.
        A revisar:
        - Saldo contrario a la naturaleza en las demás cuentas de balance y resultados.
        - Resultado del ejercicio anterior (agrupador 305) sin traspasar. Es normal hasta la asamblea; pregunta si ya se aprobó.
        - Depreciación acumulada mayor que el activo fijo que deprecia.
        - Cuenta con saldo sin código agrupador: no se puede clasificar en los estados.
        - Naturaleza de la cuenta contraria a la de su agrupador: CONTPAQi puede presentarla distinto; explica la diferencia con su reporte.
        - Saldos de CONTPAQi que no cuadran con sus movimientos (saldos sin cuadrar del cruce).
        - Meses con CFDI y sin pólizas (contabilidad atrasada).

        Cómo leer "no aplica" en las razones
        Si una razón trae valor null y un motivo (por ejemplo, "capital contable negativo" o "capital contable en cero"), su denominador es cero o negativo. Preséntala como "no aplica" con ese motivo. No la calcules tú ni pongas un número en su lugar.
        """;

    /// <summary>
    /// Combines stored records into one response; the cruce summary depends on the company having
    /// an accounting base and the period fitting the facade's own limit.
    /// </summary>
    [McpServerTool(Name = "situacion_fiscal", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Situación fiscal de una empresa en una sola respuesta: última constancia guardada, opiniones " +
        "de cumplimiento SAT e IMSS (fecha, sentido y si siguen vigentes), declaraciones mensuales presentadas " +
        "y faltantes del periodo, proveedores en la lista 69-B, resumen de validaciones, pendientes abiertos y " +
        "resumen del cruce contable (si la empresa tiene contabilidad y el periodo cabe en 12 meses). Periodo " +
        "en aaaa-mm (por omisión, el mes anterior al actual). Las cifras vienen de lo que Control Agent ya " +
        "tiene guardado y no se recalculan. Si una opinión ya no está vigente, lo dice con su fecha y puedes " +
        "pedir una nueva con pedir_documento_portal. Solo lectura. Usa las cifras tal como vienen; no las " +
        "recalcules.")]
    public async Task<CallToolResult> SituacionFiscal(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial, aaaa-mm. Opcional; por omisión, el mes anterior al actual.")] string? desde = null,
        [Description("Mes final, aaaa-mm, incluido. Opcional; por omisión, el mes inicial. Máximo 24 meses.")] string? hasta = null,
        CancellationToken ct = default)
    {
        // Company recording and lookup mirror the other tools, written in block form.
        _contexto.Empresa(empresa);
        var emp = await _analisis.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The period is validated by the shared helper, so the 24-month limit applies here too.
        if (!PeriodoPedido(desde, hasta, out var rango, out var error)) return Error(error!);
        // Takes the numeric company id rather than the resolved company, and may still return
        // null.
        var informe = await _situacion.ConsultarAsync(UsuarioId(), empresa, rango, ct);
        // A null report is answered exactly like an unknown company, including rejecting it in the
        // call context.
        if (informe is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The period printed comes from the report, not from the validated range, so the keys
        // reflect what the facade used.
        var datos = new Dictionary<string, object?>
        {
            ["empresaId"] = empresa,
            ["rfc"] = informe.Rfc,
            ["periodo"] = new { desde = informe.Desde, hasta = informe.Hasta },
            ["fechaConsulta"] = informe.Hoy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["constancia"] = Constancia(informe.Constancia, empresa),
            ["opiniones"] = informe.Opiniones.Select(o => new
            {
                institucion = o.Institucion, hay = o.Hay,
                fecha = o.Fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                sentido = o.Sentido, folio = o.Folio, vigente = o.Vigente, diasDesde = o.DiasDesde,
                mensaje = o.Mensaje,
            }),
            ["declaraciones"] = new
            {
                presentadas = informe.DeclaracionesPresentadas.Select(p => new
                {
                    periodo = p.Periodo, estado = p.Estado,
                    declaraciones = p.Presentadas.Select(d => new
                    {
                        id = d.Id, numeroOperacion = d.NumeroOperacion, tipo = d.TipoDeclaracion,
                        fechaPresentacion = d.FechaPresentacion.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        importeACargo = d.ImporteACargo, estadoPago = d.EstadoPago.ToString(), lineaCaptura = d.LineaCaptura,
                    }),
                }),
                faltantes = informe.DeclaracionesFaltantes.Select(p => new
                    { periodo = p.Periodo, estado = p.Estado, motivo = p.Motivo }),
                recortado = informe.DeclaracionesRecortadas,
                avisos = informe.AvisosDeclaraciones,
                enlace = _enlaces.Absoluto($"/Declaraciones?Filtrado=true&EmpresaIds={empresa}&Familia=Mensual&Anio={informe.Hasta[..4]}"),
            },
            ["efos69b"] = new
            {
                informacionAl = informe.Efos.InformacionAl?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                total = informe.Efos.Proveedores.Count,
                proveedores = informe.Efos.Proveedores.Select(p => new
                    { rfc = p.Rfc, nombre = p.Nombre, situacion = p.Situacion, facturas = p.Facturas, totalMxn = p.TotalMxn }),
            },
            ["validaciones"] = new
            {
                recibidas = Validaciones(informe.ValidacionesRecibidas),
                emitidas = Validaciones(informe.ValidacionesEmitidas),
                alcance = $"ejercicio {informe.Hasta[..4]}",
            },
            ["pendientes"] = new
            {
                abiertos = informe.PendientesAbiertos,
                lista = informe.Pendientes.Select(p => new { id = p.Id, tipo = p.Tipo.ToString(), motivo = p.Motivo, vencido = p.Vencido }),
            },
            ["contabilidad"] = Contabilidad(informe, empresa),
            ["fuente"] = FuenteControlAgent,
        };
        // Same serialization path as the other tools.
        return Respuesta(datos);
    }

    /// <summary>
    /// Marked idempotent false because each call issues a new link with its own token and expiry,
    /// even with identical input.
    /// </summary>
    [McpServerTool(Name = "generar_reporte_word", ReadOnly = true, Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Genera el Word del análisis financiero de una empresa con las cifras que Control Agent " +
        "calcula de la contabilidad de CONTPAQi y los textos que le des (narrativa por sección, preguntas, " +
        "notas del contador y ajustes propuestos). No mandes cifras: el servidor las calcula y las pone en " +
        "las tablas. No modifica ningún dato: cada llamada arma un Word nuevo, que puedes volver a generar " +
        "con otros textos cuando el contador pida cambios. Devuelve un enlace a Control Agent que debes " +
        "darle al contador (exige iniciar sesión con el mismo usuario) y vence en 24 horas; el Word se " +
        "arma al abrir el enlace con las cifras de ese momento. Periodo en aaaa-mm (desde y hasta; por " +
        "omisión, el mes anterior al actual; máximo 24 meses); comparativo: ninguno (por omisión), " +
        "anio_anterior o explicito (con desde_comp y hasta_comp). Cada ajuste propuesto lleva motivo y " +
        "líneas con la cuenta (código que exista en la contabilidad), cargo y abono; debe cuadrar " +
        "(cargos = abonos) o el Word no se genera y la respuesta dice qué ajuste o cuenta falla. Los " +
        "importes de los ajustes los da el contador. Un ajuste no cambia los estados: el servidor calcula " +
        "su efecto en utilidad y capital \"si se registraran\". Usa las cifras tal como vienen; no las " +
        "recalcules.")]
    public async Task<CallToolResult> GenerarReporteWord(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Mes inicial, aaaa-mm. Opcional; por omisión, el mes anterior al actual.")] string? desde = null,
        [Description("Mes final, aaaa-mm, incluido. Opcional; por omisión, el mes inicial.")] string? hasta = null,
        [Description("ninguno (por omisión), anio_anterior o explicito.")] string? comparativo = null,
        [Description("Solo con comparativo explicito: mes inicial del comparativo, aaaa-mm.")] string? desde_comp = null,
        [Description("Solo con comparativo explicito: mes final del comparativo, aaaa-mm.")] string? hasta_comp = null,
        [Description("Alias de la contabilidad (ct…) a usar, de las bases que indique una respuesta anterior. Opcional.")] string? baseAlias = null,
        [Description("Textos por sección: resumen, situacion_fiscal, estados_financieros, razones, calidad_informacion y ajustes_y_notas. Redacción impersonal y profesional, sin cifras nuevas ni promesas fiscales. Opcional.")] NarrativaWordMcp? narrativa = null,
        [Description("Preguntas abiertas para el contador, una por elemento. Opcional.")] string?[]? preguntas = null,
        [Description("Aclaraciones del contador (\"dicho por el contador\"): texto y, si aplica, referencia a la cifra o cuenta. Opcional.")] NotaContadorMcp?[]? notas_contador = null,
        [Description("Ajustes propuestos por el contador: motivo y líneas {cuenta (código), cargo, abono}. Opcional.")] AjusteWordMcp?[]? ajustes = null,
        CancellationToken ct = default)
    {
        // Company recording and lookup come first, as in every other tool.
        _contexto.Empresa(empresa);
        var emp = await _analisis.EmpresaAsync(UsuarioId(), empresa, ct);
        if (emp is null) { _contexto.Rechazar(empresa); return Error("La empresa no existe."); }
        // Unlike the other tools this one needs a concrete user id, because the report is prepared
        // for that user.
        if (UsuarioId() is not { } usuario) return Error("No se pudo identificar al usuario.");

        // Period and comparison validation repeat the estados_financieros steps so both tools
        // accept the same parameters.
        if (!PeriodoPedido(desde, hasta, out var rango, out var error)) return Error(error!);
        if (!ComparativoPedido(comparativo, out var modo, out var errorComparativo)) return Error(errorComparativo!);
        RangoMeses? periodoComparativo = null;
        if (modo == ModoComparativo.Explicito)
        {
            // Explicit comparison months have no defaults; both must be present and valid.
            periodoComparativo = RangoMeses.Leer(desde_comp, hasta_comp);
            if (!periodoComparativo.HasValue || !periodoComparativo.Value.EsValido)
                return Error("El comparativo explícito requiere desde_comp y hasta_comp en formato aaaa-mm, de 1 a 24 meses.");
        }

        // Each section text is trimmed, and blank text becomes null so the section carries no
        // narrative.
        var narrativaUsada = new NarrativaAnalisis
        {
            Resumen = Texto(narrativa?.Resumen),
            SituacionFiscal = Texto(narrativa?.SituacionFiscal),
            EstadosFinancieros = Texto(narrativa?.EstadosFinancieros),
            Razones = Texto(narrativa?.Razones),
            CalidadInformacion = Texto(narrativa?.CalidadInformacion),
            AjustesYNotas = Texto(narrativa?.AjustesYNotas),
            Preguntas = (preguntas ?? [])
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim())
                .ToList(),
        };
        // Notes with blank text are discarded entirely; a blank reference becomes null while the
        // text is kept.
        var notasContador = (notas_contador ?? [])
            .Where(n => !string.IsNullOrWhiteSpace(n!.Texto))
            .Select(n => new NotaContador(n!.Texto.Trim(), Texto(n.Referencia)))
            .ToList();
        // Missing motives and account codes become empty strings so the preparation step can
        // report them instead of failing on null.
        var ajustesUsados = (ajustes ?? [])
            .Select(a => new AjusteSolicitado(a!.Motivo ?? "",
                (a.Lineas ?? []).Select(l => new LineaAjusteSolicitada(l!.Cuenta ?? "", l.Cargo, l.Abono)).ToList()))
            .ToList();

        // Size limits are checked before any data is read; the first message found is returned as
        // the error.
        if (ExcedeLimites(narrativaUsada, notasContador, ajustesUsados) is { } excede)
            return Error(excede);

        // Preparation validates the adjustments against the accounting, for example that they
        // balance and that accounts exist; the document itself is built later when the link is
        // opened.
        var preparado = await _word.PrepararAsync(emp, usuario,
            new ParametrosWordAnalisis(rango, modo, periodoComparativo, Texto(baseAlias)),
            narrativaUsada, notasContador, ajustesUsados, ct);
        // All preparation errors are joined one per line so the caller sees every failing
        // adjustment or account at once.
        if (!preparado.Ok) return Error(string.Join("\n", preparado.Errores));

        // Only the link and metadata are returned; no figures from the report are included here.
        var datos = new Dictionary<string, object?>
        {
            ["empresaId"] = empresa,
            ["periodo"] = new { desde = rango.DesdeTexto, hasta = rango.HastaTexto },
            ["enlace"] = _enlaces.Absoluto("/Reportes/AnalisisFinanciero/Descargar?id=" + preparado.Token),
            ["venceUtc"] = preparado.VenceUtc!.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["vigencia"] = "24 horas",
            ["mensaje"] = "Entrégale este enlace al contador: exige iniciar sesión en Control Agent con el mismo usuario y vence en 24 horas. El Word se arma al abrir el enlace con las cifras de ese momento; si el sitio se reinicia, hay que volver a generarlo.",
            ["ajustes"] = preparado.Ajustes.Count == 0 ? null : preparado.Ajustes.Select(a => new
            {
                motivo = a.Motivo, efectoUtilidad = a.EfectoUtilidad, efectoCapital = a.EfectoCapital,
            }),
            ["fuente"] = FuenteContabilidad,
        };
        // Same serialization path as the other tools.
        return Respuesta(datos);
    }

    /// <summary>
    /// Delegates to the Word service's static check so the tool and the service apply the same
    /// limits; returns null when within them.
    /// </summary>
    private static string? ExcedeLimites(NarrativaAnalisis n, IReadOnlyList<NotaContador> notas,
        IReadOnlyList<AjusteSolicitado> ajustes) => ServicioWordAnalisis.ExcedeLimites(n, notas, ajustes);

    /// <summary>
    /// Builds the constancia section; the company id is used only to filter the link.
    /// </summary>
    private object Constancia(ConstanciaSituacionMcp? c, int empresa)
    {
        // A missing constancia yields hay = false with a message, so the key is never absent.
        if (c is null) return new { hay = false, mensaje = "No hay constancia de situación fiscal guardada." };
        // Regimes and obligations are copied field by field from the stored data.
        return new
        {
            hay = true,
            id = c.Id,
            obtenida = FechaMexico(c.ObtenidaUtc),
            regimenes = c.Datos.Regimenes.Select(r => new
                { clave = r.Clave, descripcion = r.Descripcion, fechaInicio = r.FechaInicio, fechaFin = r.FechaFin }),
            obligaciones = c.Datos.Obligaciones.Select(o => new
                { descripcion = o.Descripcion, fechaInicio = o.FechaInicio, familia = o.Familia }),
            obligacionesDeLaMasReciente = c.Datos.EsLaMasReciente,
            enlace = _enlaces.Absoluto($"/Constancias?Filtrado=true&EmpresaIds={empresa}&Anio={HoraMexico.DesdeUtc(c.ObtenidaUtc).Year}"),
        };
    }

    /// <summary>
    /// Builds the accounting cruce section from the fiscal report.
    /// </summary>
    private object Contabilidad(SituacionFiscalMcp s, int empresa)
    {
        // Without a cruce only a message is returned: the report's notice, or a fixed text when
        // there is none.
        if (s.Cruce is null) return new { mensaje = s.AvisoCruce ?? "No se pudo consultar el cruce contable." };
        // The summary may be null even when a cruce exists; then the resumen key is left out.
        var r = s.Cruce.Resumen;
        // A message from the cruce itself takes priority over the report's cruce notice.
        return new
        {
            estado = s.Cruce.Estado,
            mensaje = s.Cruce.Mensaje ?? s.AvisoCruce,
            avisos = s.Cruce.Avisos,
            resumen = r is null ? null : new
            {
                cuentasAuxiliar = r.CuentasAuxiliar,
                cuentasSinCuadrar = r.CuentasSinCuadrar,
                movimientosAuxiliar = r.MovimientosAuxiliar,
                cfdiTotal = r.CfdiTotal,
                movimientosSinUuid = r.MovimientosSinUuid,
                uuidDesconocidos = r.UuidDesconocidos,
            },
            enlace = _enlaces.Absoluto($"/Reportes/CruceContable?EmpresaId={empresa}&Desde={s.Cruce.Desde}&Hasta={s.Cruce.Hasta}"),
        };
    }

    /// <summary>
    /// A null summary becomes a message object; otherwise each validation key lists its pending and
    /// reviewed counts.
    /// </summary>
    private static object Validaciones(ResumenValidacionesMcp? r)
        => r is null ? new { mensaje = "No hay resumen de validaciones." }
            : new
            {
                claves = r.Claves.Select(c => new
                    { clave = c.Clave, nombre = c.Nombre, aviso = c.Aviso, sinConstancia = c.SinConstancia,
                      sinRevisarEjercicio = c.SinRevisarEjercicio, revisadosEjercicio = c.RevisadosEjercicio }),
            };

    /// <summary>
    /// Value and reason travel together so a ratio that has no value can still explain why.
    /// </summary>
    private static object Razon(ValorRazon v) => new { valor = v.Valor, motivo = v.Motivo };

    /// <summary>
    /// Maps one figure to its current, comparison, difference and percentage values; null ones are
    /// left out when serialized.
    /// </summary>
    private static object Importe(Cifra c) => new
    {
        actual = c.Actual, comparativo = c.Comparativo,
        diferencia = c.Diferencia, porcentaje = c.PorcentajeDiferencia,
    };

    /// <summary>
    /// Shapes one statement as its sections with their lines plus the statement totals.
    /// </summary>
    private static object Secciones(IReadOnlyList<SeccionFinanciera> secciones, IReadOnlyList<TotalFinanciero> totales)
    {
        // Local static function so every section in the statement is mapped the same way.
        static object Seccion(SeccionFinanciera s) => new
        {
            rubro = CodigosCruceMcp.Codigo(s.Rubro), titulo = s.Titulo, total = Importe(s.Total),
            renglones = s.Renglones.Select(r => new
            {
                codigo = r.Codigo, nombre = r.Nombre, agrupador = r.Agrupador, tipo = r.Tipo,
                importe = Importe(r.Importe),
                naturalezaContraria = r.NaturalezaContraria, calculado = r.Calculado,
            }),
        };
        // Sections and totals are separate lists, in the order the service produced them.
        return new
        {
            secciones = secciones.Select(Seccion),
            totales = totales.Select(t => new { clave = t.Clave, titulo = t.Titulo, importe = Importe(t.Importe) }),
        };
    }

    /// <summary>
    /// An empty list becomes null so the key disappears; a non-empty list tells which base belongs
    /// to the ADD and which years each covers.
    /// </summary>
    private static object? Bases(IReadOnlyList<BaseParaElegir> bases) => bases.Count == 0 ? null
        : bases.Select(b => new { alias = b.Alias, nombre = b.Nombre, esDelAdd = b.EsDelAdd, ejercicios = b.Ejercicios });

    /// <summary>
    /// Formats a UTC instant as local date and minutes with a suffix naming the time zone, for
    /// example "2026-03-05 14:30 (hora de México)".
    /// </summary>
    private static string FechaMexico(DateTime utc) =>
        HoraMexico.DesdeUtc(utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (hora de México)";

    // Periodo en aaaa-mm: desde y hasta inclusivos. Por omisión, el mes anterior al actual.
    private bool PeriodoPedido(string? desde, string? hasta, out RangoMeses rango, out string error)
    {
        // Outputs are reset first so every early return leaves them defined.
        rango = default;
        error = "";
        // Current local time from the injected provider; only its year and month are used.
        var hoy = _reloj.GetLocalNow().DateTime;
        // First day of the previous month: on 2026-03-10 this is 2026-02-01, and on 2026-01-15 it
        // is 2025-12-01.
        var anterior = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        // A blank desde becomes that month as text, "2026-02" in the example above.
        var desdeTexto = string.IsNullOrWhiteSpace(desde) ? anterior.ToString("yyyy-MM", CultureInfo.InvariantCulture) : desde.Trim();
        // A blank hasta copies desde, so both blank give a one-month period.
        var hastaTexto = string.IsNullOrWhiteSpace(hasta) ? desdeTexto : hasta.Trim();
        // Each bound is checked separately so the message says which month is malformed.
        if (!EsMes(desdeTexto)) { error = "El mes inicial debe tener formato aaaa-mm, por ejemplo 2026-03."; return false; }
        if (!EsMes(hastaTexto)) { error = "El mes final debe tener formato aaaa-mm, por ejemplo 2026-03."; return false; }
        // The range is built only after both texts parse as yyyy-MM.
        var pedido = RangoMeses.Leer(desdeTexto, hastaTexto);
        if (!pedido.HasValue) { error = "El periodo debe tener formato aaaa-mm."; return false; }
        // A count below one means the start is after the end, for example 2026-05 to 2026-03.
        if (pedido.Value.Meses < 1) { error = "El mes inicial no puede ser posterior al final."; return false; }
        // Remaining invalid ranges are reported with the allowed span of 1 to 24 months.
        if (!pedido.Value.EsValido)
        {
            error = "El periodo es de 1 a 24 meses completos (aaaa-mm).";
            return false;
        }
        rango = pedido.Value;
        return true;
    }

    /// <summary>
    /// Parses the single cut-off month for balances, defaulting to the previous month from the
    /// given day.
    /// </summary>
    private static bool Mes(string? texto, DateTime hoy, out DateTime mes, out string error)
    {
        error = "";
        var anterior = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        // Blank text yields the first day of the previous month and no error.
        if (string.IsNullOrWhiteSpace(texto)) { mes = anterior; return true; }
        // Exact yyyy-MM parsing gives the first day of that month; "2026-3" or "2026-03-01" fail.
        if (!DateTime.TryParseExact(texto.Trim(), "yyyy-MM", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out mes))
        {
            error = "El mes de corte debe tener formato aaaa-mm, por ejemplo 2026-03.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Strict format check used only by PeriodoPedido before RangoMeses reads the texts.
    /// </summary>
    private static bool EsMes(string texto)
        => DateTime.TryParseExact(texto, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    // El modo llega como texto ("ninguno", "anio_anterior", "explicito").
    private static bool ComparativoPedido(string? texto, out ModoComparativo modo, out string error)
    {
        // Defaults mean a blank mode returns Ninguno with no error.
        error = "";
        modo = ModoComparativo.Ninguno;
        // Comparison is trimmed and case-insensitive, so " Anio_Anterior " is accepted while the
        // accented "explícito" falls to the error.
        switch (texto?.Trim().ToLowerInvariant())
        {
            case null or "" or "ninguno": return true;
            case "anio_anterior": modo = ModoComparativo.AnioAnterior; return true;
            case "explicito": modo = ModoComparativo.Explicito; return true;
            default:
                error = "El comparativo debe ser ninguno, anio_anterior o explicito.";
                return false;
        }
    }

    /// <summary>
    /// Page size check shared by balances and movements.
    /// </summary>
    private static bool Limite(int? limite, out int tope, out string error)
    {
        // A missing limit means 200; 0 or 201 fail with the message below.
        tope = limite ?? 200;
        error = "";
        if (tope is >= 1 and <= 200) return true;
        error = "El límite debe ser de 1 a 200 renglones.";
        return false;
    }

    /// <summary>
    /// Normalizes optional text: null, empty or whitespace become null and anything else is
    /// trimmed.
    /// </summary>
    private static string? Texto(string? valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    /// <summary>
    /// Same normalization as Texto, kept separate for the cursor passed back from earlier
    /// responses.
    /// </summary>
    private static string? Cursor(string? cursor) => string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim();

    /// <summary>
    /// Null when there is no HTTP context, no "sub" claim or a value that is not an integer.
    /// </summary>
    private int? UsuarioId() => int.TryParse(_http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// Shared options: Web defaults give camelCase property names, relaxed escaping keeps accented
    /// letters as written, and null properties of the anonymous objects are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Single exit for successful responses, so every tool returns the same shape of JSON text.
    /// </summary>
    private static CallToolResult Respuesta(Dictionary<string, object?> datos)
    {
        // Dictionary entries are filtered by hand because the ignore-null setting applies to
        // object properties, not to dictionary values.
        var limpio = datos.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value);
        // The JSON goes out as one text content block, not as structured content.
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = JsonSerializer.Serialize(limpio, Opciones) }],
        };
    }

    /// <summary>
    /// Errors carry only the message text and set IsError so the client can tell them from data.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        Content = [new TextContentBlock { Text = texto }],
        IsError = true,
    };
}
