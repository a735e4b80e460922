/*
 * Exposes read-only report queries as MCP tools, one public method per report. Each tool first
 * registers the company id with the call context, then fills in defaults and validates its
 * arguments (year and month, ISO dates, RFC, fixed text choices) and stops with an error result at
 * the first failure. Valid calls go to the matching facade method together with the authenticated
 * user's id; a null reply is treated as an unknown company, which is also marked as rejected in
 * the context. Otherwise the tool builds an absolute link to the web page for the same report with
 * the same filters, and returns the report plus link as one JSON text block.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Reportes.EstadoCuenta;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Reportes;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas MCP de reportes: resumenes por periodo (IVA) y por CFDI vigente (estado de
/// cuenta). Solo consultan.
/// </summary>
[McpServerToolType]
public sealed class HerramientasReportesMcp
{
    /// <summary>
    /// Lower bound for ValidarAnio; the upper bound is the current year, and both ends are allowed.
    /// </summary>
    private const int AnioMinimo = 2000;
    /// <summary>
    /// Every report query goes through this facade, and each tool reads a null reply from it as a
    /// missing company.
    /// </summary>
    private readonly FachadaReportesMcp fachada;
    /// <summary>
    /// Read only by UsuarioId, to get the current request's user.
    /// </summary>
    private readonly IHttpContextAccessor http;
    /// <summary>
    /// Told about the company at the start of every tool, and told again through Rechazar when the
    /// facade returns null.
    /// </summary>
    private readonly ContextoLlamadaMcp contexto;
    /// <summary>
    /// Turns the relative page paths built by each tool into absolute links.
    /// </summary>
    private readonly EnlacesMcp enlaces;

    /// <summary>Crea las herramientas.</summary>
    public HerramientasReportesMcp(FachadaReportesMcp fachada, IHttpContextAccessor http,
        ContextoLlamadaMcp contexto, EnlacesMcp enlaces)
    {
        // The dependencies are stored as given, with no null checks.
        this.fachada = fachada;
        this.http = http;
        this.contexto = contexto;
        this.enlaces = enlaces;
    }

    /// <summary>IVA por mes: trasladado, acreditable, diferencia y totales del periodo.</summary>
    [McpServerTool(Name = "reporte_iva", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "IVA por mes de una empresa: trasladado (emitidas) y acreditable (recibidas), con netos," +
        " retenciones y diferencia (a cargo o a favor), más totales del periodo. El acreditable" +
        " trae aparte el IVA de importación (pedimentos) que da la Determinación de IVA, y la" +
        " diferencia lo resta; con sinIvaImportacion=true se excluye. Por omisión, el mes en" +
        " curso; con solo año, todo el año. Incluye el periodo, los criterios aplicados y los" +
        " avisos (CFDI sin tipo de cambio que no se sumaron). Requiere el id de listar_empresas." +
        " Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> ReporteIva(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año, por ejemplo 2026. Por omisión, el año en curso.")] int? anio = null,
        [Description("Mes del 1 al 12. Opcional; sin mes, todo el año (o el mes en curso si tampoco hay año).")] int? mes = null,
        [Description("true para excluir las notas de crédito. Por omisión, se incluyen.")] bool sinNotasCredito = false,
        [Description("true para excluir el IVA de importación (pedimentos) que da la Determinación de IVA. Por omisión, se incluye.")] bool sinIvaImportacion = false,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        CancellationToken ct = default)
    {
        // This runs before any argument is checked, so the company is registered with the context
        // even when validation later returns an error.
        contexto.Empresa(empresa);

        // The server's local date. It sets the defaults and is also passed to the facade as the
        // reference day.
        var hoy = DateTime.Today;
        var anioUsado = anio ?? hoy.Year;
        // The default month depends on whether a year was given. With no arguments you get the
        // current year and month. With only a past year, mesUsado is null, which means the whole
        // year. With a month given, that month is used as is.
        var mesUsado = mes ?? (anio is null ? hoy.Month : null);

        // The same err variable is reused by the RFC check below.
        if (!ValidarAnio(anioUsado, hoy, out var err))
            return Error(err);
        // A null month does not match this pattern, so the whole-year case passes.
        if (mesUsado is < 1 or > 12)
            return Error("El mes debe ser de 1 a 12.");
        // On success rfc is the trimmed, upper-cased RFC, or null when none was given.
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        // Both flags are inverted here: the tool parameters say what to exclude, while the facade
        // takes what to include.
        var resultado = await fachada.IvaAsync(UsuarioId(), empresa, anioUsado, mesUsado,
            considerarNotas: !sinNotasCredito, rfc, hoy, ct, incluirImportacion: !sinIvaImportacion);
        // A null reply only ever gets this message. Rechazar records the refusal in the call
        // context before the error is returned.
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The link repeats the filters used. Mes is left out for a whole-year report, the booleans
        // print as True or False, and the RFC is URL-escaped.
        var enlace = enlaces.Absoluto(
            "/Reportes/Iva?Filtrado=true" +
            $"&EmpresaIds={empresa}&Anio={anioUsado}" +
            $"{(mesUsado is { } m ? $"&Mes={m}" : "")}" +
            $"&ConsiderarNotas={!sinNotasCredito}&Importacion={!sinIvaImportacion}" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        // With the web JSON defaults, the anonymous object comes out as the properties reporte and
        // enlace.
        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Determinación de IVA: mensual, recibido y diferido, con sus renglones y el diferido acreditable.</summary>
    [McpServerTool(Name = "determinacion_iva", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Determinación mensual de IVA de una empresa: IVA trasladado y acreditable, saldo a favor y" +
        " el resultado, que es el IVA propio (a cargo o a favor). Acreditable es el IVA completo de" +
        " los CFDI recibidos que cuentan (desglose directo, por proporción e importación)." +
        " DiferidoQueLlega es el IVA retenido a proveedores el mes anterior, ya pagado, que suma al" +
        " acreditable; DiferidoQueSale es el IVA retenido a proveedores en este mes, que resta y se" +
        " acredita el mes siguiente. AcreditableTotal = Acreditable + DiferidoQueLlega −" +
        " DiferidoQueSale. Resultado es el IVA propio (a cargo o a favor). Las retenciones a" +
        " proveedores son otra obligación que se declara aparte; no hay un total que las sume al" +
        " resultado." +
        " Trae el método, si el mes está cerrado y sus avisos. Incluye un resumen de los renglones" +
        " excluidos (cantidad e IVA que dejan fuera) con el motivo de cada uno. Los renglones por" +
        " CFDI llegan hasta 200; con renglones=excluidos o incluidos se ven solo esos. Por omisión," +
        " el mes anterior al actual (como la página). Requiere el id de listar_empresas. Solo" +
        " consulta: no incluye ni excluye CFDI ni edita la determinación; para eso usa el enlace a" +
        " la página. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> DeterminacionIva(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año, por ejemplo 2026. Opcional; por omisión, el del mes anterior.")] int? anio = null,
        [Description("Mes del 1 al 12. Opcional; por omisión, el mes anterior.")] int? mes = null,
        [Description("todos, excluidos o incluidos. Opcional; por omisión, todos.")] string? renglones = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);
        // With no year and no month this is the previous month; the rules are in
        // ValidarPeriodoMensual.
        if (!ValidarPeriodoMensual(anio, mes, out var anioUsado, out var mesUsado, out var err))
            return Error(err);

        var renglonesPedidos = renglones?.Trim().ToLowerInvariant() switch
        {
            null or "" or "todos" => RenglonesDeterminacionMcp.Todos,
            "excluidos" => RenglonesDeterminacionMcp.Excluidos,
            "incluidos" => RenglonesDeterminacionMcp.Incluidos,
            _ => (RenglonesDeterminacionMcp?)null
        };
        if (renglonesPedidos is null)
            return Error("Los renglones deben ser todos, excluidos o incluidos; sin valor, todos.");

        // Value cannot throw here, because a null was already turned into an error above.
        var resultado = await fachada.DeterminacionAsync(
            UsuarioId(), empresa, anioUsado, mesUsado, renglonesPedidos.Value, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The determination and DIOT tools share this page and differ only in the Pestana value.
        var enlace = enlaces.Absoluto(
            $"/Reportes/DeterminacionIva?EmpresaId={empresa}&Anio={anioUsado}&Mes={mesUsado}&Pestana=resumen");
        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>DIOT del mes: por proveedor y tipo de operación, con avisos que bloquean.</summary>
    [McpServerTool(Name = "diot", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "DIOT de un mes: renglones por proveedor y tipo de operación (hasta 200), con totales por" +
        " tasa del archivo completo, lo que queda fuera del archivo y los avisos que bloquean la" +
        " descarga. Por omisión, el mes anterior al actual (como la página). Requiere el id de" +
        " listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> Diot(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año, por ejemplo 2026. Opcional; por omisión, el del mes anterior.")] int? anio = null,
        [Description("Mes del 1 al 12. Opcional; por omisión, el mes anterior.")] int? mes = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);
        // Uses the same previous-month defaults as determinacion_iva, so both tools point at the
        // same period when called without arguments.
        if (!ValidarPeriodoMensual(anio, mes, out var anioUsado, out var mesUsado, out var err))
            return Error(err);

        var resultado = await fachada.DiotAsync(UsuarioId(), empresa, anioUsado, mesUsado, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // Same page as the determination, opened on the diot tab.
        var enlace = enlaces.Absoluto(
            $"/Reportes/DeterminacionIva?EmpresaId={empresa}&Anio={anioUsado}&Mes={mesUsado}&Pestana=diot");
        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Estado de cuenta por factura: clientes y proveedores, saldo y antigüedad a la fecha de corte.</summary>
    [McpServerTool(Name = "estado_cuenta", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Estado de cuenta por factura de una empresa: clientes (facturas emitidas) y proveedores" +
        " (recibidas), con total, pagado, notas de crédito, saldo y antigüedad a la fecha de corte," +
        " más los pagos de otros periodos y los anticipos pendientes (como la página de anticipos)." +
        " Por omisión, desde el 1 del mes en curso hasta hoy. Hasta 200 renglones por lista y lado." +
        " Requiere el id de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las" +
        " recalcules.")]
    public async Task<CallToolResult> EstadoCuenta(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha de corte inicial, formato aaaa-mm-dd. Opcional; por omisión, el 1 del mes en curso.")] string? desde = null,
        [Description("Fecha de corte final, formato aaaa-mm-dd. Opcional; por omisión, hoy.")] string? hasta = null,
        [Description("clientes o proveedores. Opcional; sin valor, ambos lados.")] string? lado = null,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        [Description("true para mostrar solo facturas con saldo. Por omisión, todas.")] bool soloConSaldo = false,
        [Description("true para excluir las notas de crédito. Por omisión, se incluyen.")] bool sinNotasCredito = false,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        var hoy = DateTime.Today;
        // When dates are omitted, the range runs from the first of the current month to today.
        if (!ValidarRangoFechas(desde, hasta, hoy, out var inicio, out var fin, out var err))
            return Error(err);
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        // Here an unknown value and a blank value both become null, because null is also the valid
        // choice meaning both sides.
        LadoEstadoCuenta? ladoElegido = lado?.Trim().ToLowerInvariant() switch
        {
            null or "" => null,
            "clientes" => LadoEstadoCuenta.Clientes,
            "proveedores" => LadoEstadoCuenta.Proveedores,
            _ => null
        };
        // The raw input tells the two cases apart. lado="ambos" gives null with non-blank text,
        // which is an error. lado="  " gives null with blank text, which means both sides.
        if (ladoElegido is null && !string.IsNullOrWhiteSpace(lado))
            return Error("El lado debe ser clientes o proveedores; sin valor, ambos.");

        // Passing null for ladoElegido asks the facade for both sides.
        var resultado = await fachada.EstadoCuentaAsync(
            UsuarioId(), empresa, inicio, fin, ladoElegido, rfc, soloConSaldo, considerarNotas: !sinNotasCredito, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        var enlace = enlaces.Absoluto(
            "/Reportes/EstadoCuenta?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(inicio)}&FechaFin={Fecha(fin)}&SoloConSaldo={soloConSaldo}&ConsiderarNotas={!sinNotasCredito}" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        // The start of the advances window is computed from the statement's end date rather than
        // from today, so the window ends at the same cut-off. SoloPendientes is fixed to True.
        var enlaceAnticipos = enlaces.Absoluto(
            "/Reportes/Anticipos?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(FachadaReportesMcp.InicioVentanaAnticipos(fin))}&FechaFin={Fecha(fin)}&SoloPendientes=True" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        // The reply carries two links: the statement page and the advances page.
        return Respuesta(new { reporte = resultado, enlace, enlaceAnticipos });
    }

    /// <summary>Antigüedad de saldos por contraparte con saldo por tramo.</summary>
    [McpServerTool(Name = "antiguedad_saldos", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Antigüedad de saldos de una empresa a una fecha de corte, como la página de antigüedad: por" +
        " contraparte y moneda, con total, pagado, notas de crédito, saldo y saldo por antigüedad" +
        " (0-30, 31-60, 61-90 y más de 90 días), más los totales por moneda del reporte completo. Por" +
        " omisión, clientes, a hoy, solo contrapartes con saldo. Hasta 200 renglones. Requiere el id" +
        " de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> AntiguedadSaldos(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha de corte, formato aaaa-mm-dd. Opcional; por omisión, hoy.")] string? fechaCorte = null,
        [Description("clientes o proveedores. Opcional; por omisión, clientes.")] string? lado = null,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        [Description("false para incluir también las contrapartes ya saldadas. Por omisión, solo con saldo.")] bool soloConSaldo = true,
        [Description("true para excluir las notas de crédito. Por omisión, se incluyen.")] bool sinNotasCredito = false,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        // This tool works with DateOnly directly, because it takes one cut-off date and not a
        // range.
        var hoy = DateOnly.FromDateTime(DateTime.Today);
        // An empty cut-off date means today.
        if (!ValidarFecha(fechaCorte, hoy, "fecha de corte", out var corte, out var err))
            return Error(err);
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        // Unlike estado_cuenta, a blank side defaults to Clientes here, so null can only mean
        // unknown text.
        var ladoPedido = lado?.Trim().ToLowerInvariant() switch
        {
            null or "" or "clientes" => LadoEstadoCuenta.Clientes,
            "proveedores" => LadoEstadoCuenta.Proveedores,
            _ => (LadoEstadoCuenta?)null
        };
        if (ladoPedido is null)
            return Error("El lado debe ser clientes o proveedores; sin valor, clientes.");
        // Unwrapped once so that the facade call and the link use the same non-null value.
        var ladoElegido = ladoPedido.Value;

        var resultado = await fachada.AntiguedadSaldosAsync(
            UsuarioId(), empresa, corte, ladoElegido, rfc, soloConSaldo, considerarNotas: !sinNotasCredito, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // Lado prints the enum member name, for example Clientes.
        var enlace = enlaces.Absoluto(
            "/Reportes/AntiguedadSaldos?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&Lado={ladoElegido}&FechaCorte={Fecha(corte)}&SoloConSaldo={soloConSaldo}&ConsiderarNotas={!sinNotasCredito}" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Anticipos: total, egresos, saldo, estado y días, por lado, con detalle opcional por UUID.</summary>
    [McpServerTool(Name = "anticipos", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Anticipos de una empresa, emitidos (clientes) y recibidos (proveedores): total, egresos" +
        " aplicados, saldo, estado y días, como la página de anticipos. Por omisión, los pendientes" +
        " desde el 1 de enero del año anterior hasta hoy. Hasta 200 renglones por lado; los totales" +
        " son del reporte completo. Con uuid, muestra solo ese anticipo. Requiere el id de" +
        " listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> Anticipos(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha inicial, formato aaaa-mm-dd. Opcional; por omisión, el 1 de enero del año anterior.")] string? desde = null,
        [Description("Fecha final, formato aaaa-mm-dd. Opcional; por omisión, hoy.")] string? hasta = null,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        [Description("false para incluir también los anticipos cerrados. Por omisión, solo pendientes.")] bool soloPendientes = true,
        [Description("UUID de un anticipo (de cualquier CFDI de su cadena) para verlo solo. Opcional.")] string? uuid = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        var hoy = DateOnly.FromDateTime(DateTime.Today);
        // The default start comes from the facade's window helper applied to today, the same
        // helper used for the estado_cuenta advances link.
        var inicioPredeterminado = FachadaReportesMcp.InicioVentanaAnticipos(hoy);

        // Each end is parsed on its own with its own default, because the default start here is
        // not the first of the month as in ValidarRangoFechas.
        if (!ValidarFecha(desde, inicioPredeterminado, "fecha desde", out var inicio, out var err))
            return Error(err);
        if (!ValidarFecha(hasta, hoy, "fecha hasta", out var fin, out err))
            return Error(err);
        // Since the dates were not checked through ValidarRangoFechas, the order check is repeated
        // here. Equal dates are allowed.
        if (inicio > fin)
            return Error("La fecha desde es posterior a la fecha hasta.");
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        string? uuidLimpio = null;
        if (!string.IsNullOrWhiteSpace(uuid))
        {
            // Only the format is checked. Any form Guid.TryParse accepts, such as with braces or
            // without hyphens, gets through.
            if (!Guid.TryParse(uuid.Trim(), out _))
                return Error("El UUID no es válido.");
            // The trimmed text is passed on as written, not reformatted to a canonical GUID form.
            uuidLimpio = uuid.Trim();
        }

        var resultado = await fachada.AnticiposAsync(
            UsuarioId(), empresa, inicio, fin, rfc, soloPendientes, uuidLimpio, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The link adds Uuid only when one was given, and URL-escapes it.
        var enlace = enlaces.Absoluto(
            "/Reportes/Anticipos?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(inicio)}&FechaFin={Fecha(fin)}&SoloPendientes={soloPendientes}" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)) +
            (uuidLimpio is null ? "" : "&Uuid=" + Uri.EscapeDataString(uuidLimpio)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Nómina de una empresa emisora por fecha de pago, por empleado o concepto.</summary>
    [McpServerTool(Name = "reporte_nomina", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Nómina de una empresa emisora (patrón): CFDI de nómina vigentes por fecha de pago, con" +
        " percepciones, deducciones y neto, por empleado (con su nombre, como la página) o por" +
        " concepto. Por omisión, desde el 1 del mes en curso hasta hoy, todos los tipos y la vista" +
        " por empleado. Hasta 200 renglones; los totales son del periodo completo. Requiere el id de" +
        " listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> ReporteNomina(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha de pago inicial, formato aaaa-mm-dd. Opcional; por omisión, el 1 del mes en curso.")] string? desde = null,
        [Description("Fecha de pago final, formato aaaa-mm-dd, incluida. Opcional; por omisión, hoy.")] string? hasta = null,
        [Description("O (ordinaria) o E (extraordinaria). Opcional; por omisión, todas.")] string? tipoNomina = null,
        [Description("RFC del empleado para filtrar. Opcional.")] string? empleado = null,
        [Description("empleado o concepto. Opcional; por omisión, empleado.")] string? vista = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        var hoy = DateTime.Today;
        if (!ValidarRangoFechas(desde, hasta, hoy, out var inicio, out var fin, out var err))
            return Error(err);

        // Trimmed and upper-cased, so "o" and " E " are accepted.
        var tipoNormalizado = tipoNomina?.Trim().ToUpperInvariant();
        // Whitespace-only input normalizes to an empty string and passes as "all types". Any other
        // value besides O or E is rejected.
        if (tipoNormalizado is not (null or "" or "O" or "E") && tipoNomina is not null and not "")
            return Error("El tipo de nómina debe ser O (ordinaria) o E (extraordinaria); sin valor, todas.");
        // An empty type becomes null, which the facade and the link both treat as all types.
        var tipo = string.IsNullOrEmpty(tipoNormalizado) ? null : tipoNormalizado;

        var vistaNormalizada = vista?.Trim().ToLowerInvariant();
        // A blank or missing view means the per-employee view.
        if (vistaNormalizada is not (null or "" or "empleado" or "concepto"))
            return Error("La vista debe ser empleado o concepto; sin valor, empleado.");
        var porConcepto = vistaNormalizada == "concepto";

        string? rfcEmpleado = null;
        // The employee RFC is checked here rather than through ValidarRfc so that the error
        // message names the employee.
        if (!string.IsNullOrWhiteSpace(empleado))
        {
            rfcEmpleado = empleado.Trim().ToUpperInvariant();
            if (!CatalogoSat.EsRfcValido(rfcEmpleado))
                return Error("El RFC del empleado no es válido (12 o 13 letras y números).");
        }

        var resultado = await fachada.NominaAsync(
            UsuarioId(), empresa, inicio, fin, tipo, rfcEmpleado, porConcepto, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // Vista is spelled with a capital letter for the page. TipoNomina is added without
        // escaping because only O or E can reach this point.
        var enlace = enlaces.Absoluto(
            "/Reportes/Nomina?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(inicio)}&FechaFin={Fecha(fin)}" +
            $"&Vista={(porConcepto ? "Concepto" : "Empleado")}" +
            (tipo is null ? "" : "&TipoNomina=" + tipo) +
            (rfcEmpleado is null ? "" : "&Empleado=" + Uri.EscapeDataString(rfcEmpleado)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Cadena de documentos relacionados de un CFDI o búsqueda por UUID o folio (20).</summary>
    [McpServerTool(Name = "documentos_relacionados", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Documentos relacionados de una empresa: la cadena completa de CFDI ligados a un UUID" +
        " (por CfdiRelacionados y complementos de pago). Con uuid, la cadena de ese CFDI; con" +
        " buscar (UUID parcial o folio como A-1234), hasta 20 coincidencias para elegir, y si hay" +
        " una sola, también su cadena. Indica uuid o buscar, no ambos. Requiere el id de" +
        " listar_empresas. Solo lectura.")]
    public async Task<CallToolResult> DocumentosRelacionados(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("UUID completo del CFDI; devuelve su cadena. Opcional, en lugar de buscar.")] string? uuid = null,
        [Description("UUID parcial o folio (A-1234, 1234) para buscar. Opcional, en lugar de uuid.")] string? buscar = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        // Whitespace-only text counts as absent for both arguments.
        var conUuid = !string.IsNullOrWhiteSpace(uuid);
        var conBuscar = !string.IsNullOrWhiteSpace(buscar);
        // Exactly one of the two is required: both given or neither given gives the same error.
        if (conUuid == conBuscar)
            return Error("Indica uuid o buscar, uno de los dos.");

        string texto;
        if (conUuid)
        {
            // The null-forgiving operator is covered by conUuid, which already proved the text is
            // not blank.
            if (!Guid.TryParse(uuid!.Trim(), out var guid))
                return Error("El UUID no es válido.");
            // Format D is the lowercase 36-character form with hyphens. An upper-case or braced
            // input therefore reaches the facade in that single canonical spelling.
            texto = guid.ToString("D");
        }
        else
        {
            // The search text is only trimmed. A partial UUID or a folio such as A-1234 goes to
            // the facade as typed.
            texto = buscar!.Trim();
        }

        // The chain lookup and the search use the same facade call; only texto differs.
        var resultado = await fachada.DocumentosRelacionadosAsync(UsuarioId(), empresa, texto, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // When the reply has a chain, the link opens that chain by the CfdiId of its Partida.
        // Otherwise it reopens the search with the same escaped text.
        var enlace = enlaces.Absoluto(
            $"/Reportes/DocumentosRelacionados?EmpresaId={empresa}" +
            (resultado.Cadena is { } cadena
                ? $"&CfdiId={cadena.Partida.CfdiId}"
                : "&Buscar=" + Uri.EscapeDataString(texto)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Ingresos y egresos: facturado, notas, netos, nómina, pagos y avisos, por mes.</summary>
    [McpServerTool(Name = "ingresos_egresos", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Ingresos y egresos por mes de una empresa: facturado (I y E), notas de crédito, netos," +
        " nómina y pagos, con totales del periodo completo y los avisos de CFDI sin tipo de cambio." +
        " Por omisión, desde el 1 del mes en curso hasta hoy. Hasta 200 renglones. Requiere el id de" +
        " listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> IngresosEgresos(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha inicial, formato aaaa-mm-dd. Opcional; por omisión, el 1 del mes en curso.")] string? desde = null,
        [Description("Fecha final, formato aaaa-mm-dd, incluida. Opcional; por omisión, hoy.")] string? hasta = null,
        [Description("PUE o PPD. Opcional.")] string? metodo = null,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        var hoy = DateTime.Today;
        if (!ValidarRangoFechas(desde, hasta, hoy, out var inicio, out var fin, out var err))
            return Error(err);
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        // Normalized so that "pue" or " PPD " are accepted. A blank value turns into an empty
        // string, which means no payment-method filter.
        var metodoNormalizado = metodo?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(metodoNormalizado)
            && metodoNormalizado is not ("PUE" or "PPD"))
            return Error("El método de pago debe ser PUE o PPD.");

        // An empty method is sent as null, so the facade sees no filter instead of an empty
        // string.
        var resultado = await fachada.IngresosEgresosAsync(
            UsuarioId(), empresa, inicio, fin, string.IsNullOrEmpty(metodoNormalizado) ? null : metodoNormalizado, rfc, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // MetodoPago is added unescaped, because only PUE or PPD can reach this point.
        var enlace = enlaces.Absoluto(
            "/Reportes/IngresosEgresos?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(inicio)}&FechaFin={Fecha(fin)}" +
            $"{(string.IsNullOrEmpty(metodoNormalizado) ? "" : "&MetodoPago=" + metodoNormalizado)}" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Contabilización de CFDI: cada CFDI con su póliza de CONTPAQi Contabilidad o no contabilizado.</summary>
    [McpServerTool(Name = "contabilizacion_cfdi", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Contabilización de CFDI de una empresa: cada CFDI con su póliza de CONTPAQi Contabilidad" +
        " (contabilizado o no contabilizado), con totales por moneda del periodo completo. Por" +
        " omisión, desde el 1 del mes en curso hasta hoy, solo CFDI vigentes. Hasta 200 renglones." +
        " Si la empresa no tiene contabilidad legible (sin base contable ligada o sin poder leerla)," +
        " no entra al reporte y los avisos lo dicen con el motivo; una base ligada no vigente" +
        " también se avisa." +
        " Requiere el id de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las" +
        " recalcules.")]
    public async Task<CallToolResult> ContabilizacionCfdi(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha inicial, formato aaaa-mm-dd. Opcional; por omisión, el 1 del mes en curso.")] string? desde = null,
        [Description("Fecha final, formato aaaa-mm-dd, incluida. Opcional; por omisión, hoy.")] string? hasta = null,
        [Description("todos, contabilizados o sin_contabilizar. Opcional; por omisión, todos.")] string? contabilizado = null,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        var hoy = DateTime.Today;
        if (!ValidarRangoFechas(desde, hasta, hoy, out var inicio, out var fin, out var err))
            return Error(err);
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        var filtro = contabilizado?.Trim().ToLowerInvariant() switch
        {
            null or "" or "todos" => ContabilizadoFiltro.Todos,
            "contabilizados" => ContabilizadoFiltro.Si,
            "sin_contabilizar" => ContabilizadoFiltro.No,
            _ => (ContabilizadoFiltro?)null
        };
        if (filtro is null)
            return Error("El filtro contabilizado debe ser todos, contabilizados o sin_contabilizar; sin valor, todos.");

        var resultado = await fachada.ContabilizacionAsync(
            UsuarioId(), empresa, inicio, fin, filtro.Value, rfc, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        var enlace = enlaces.Absoluto(
            "/Reportes/Contabilizacion?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(inicio)}&FechaFin={Fecha(fin)}" +
            (filtro == ContabilizadoFiltro.Todos ? "" : $"&Contabilizado={filtro}") +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Conciliación con el ADD de Control Agent por estado de carga, con los CFDI con error de carga.</summary>
    [McpServerTool(Name = "conciliacion_add", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Conciliación con el ADD de una empresa: cuántos CFDI del periodo hay en cada estado de" +
        " carga (descargado, cargado en el ADD, error de carga) y el detalle de los CFDI con error" +
        " de carga, hasta 200. Cuenta el estado que registra Control Agent; no compara contra el" +
        " catálogo del ADD. Por omisión, desde el 1 del mes en curso hasta hoy. Requiere el id de" +
        " listar_empresas. Solo lectura.")]
    public async Task<CallToolResult> ConciliacionAdd(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Fecha inicial, formato aaaa-mm-dd. Opcional; por omisión, el 1 del mes en curso.")] string? desde = null,
        [Description("Fecha final, formato aaaa-mm-dd, incluida. Opcional; por omisión, hoy.")] string? hasta = null,
        [Description("RFC de la contraparte para filtrar. Opcional.")] string? contraparte = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        var hoy = DateTime.Today;
        if (!ValidarRangoFechas(desde, hasta, hoy, out var inicio, out var fin, out var err))
            return Error(err);
        if (!ValidarRfc(contraparte, out var rfc, out err))
            return Error(err);

        var resultado = await fachada.ConciliacionAddAsync(
            UsuarioId(), empresa, inicio, fin, rfc, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The page path is used as it stands and does not match the tool name.
        var enlace = enlaces.Absoluto(
            "/Reportes/ConciliacionDalriren?Filtrado=true" +
            $"&EmpresaIds={empresa}" +
            $"&FechaInicio={Fecha(inicio)}&FechaFin={Fecha(fin)}" +
            (rfc is null ? "" : "&Contrapartes=" + Uri.EscapeDataString(rfc)));

        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>Ingresos declarados por mes: declaración del ISR contra los CFDI emitidos.</summary>
    [McpServerTool(Name = "ingresos_declarados", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Ingresos declarados de una empresa en un ejercicio: por mes, lo declarado en la sección de" +
        " ingresos del ISR contra los CFDI I emitidos vigentes, con diferencias, ingresos nominales" +
        " y la explicación de cada diferencia. Solo muestra lo ya leído: no lee declaraciones nuevas;" +
        " si hay declaraciones descargadas sin leer, lo avisa y remite a la página. Por omisión, el" +
        " ejercicio más reciente con declaraciones; devuelve también los ejercicios disponibles." +
        " Requiere el id de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las" +
        " recalcules.")]
    public async Task<CallToolResult> IngresosDeclarados(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Ejercicio (año), por ejemplo 2026. Opcional; por omisión, el más reciente con declaraciones.")] int? ejercicio = null,
        CancellationToken ct = default)
    {
        contexto.Empresa(empresa);

        // The fiscal year is checked only when it is given, against the server's local year. When
        // omitted, the facade chooses the year.
        if (ejercicio is { } anio && !ValidarAnio(anio, DateTime.Today, out var errAnio))
            return Error(errAnio);

        // Unlike the other tools, today is taken from the current UTC time converted by
        // HoraMexico.DesdeUtc, not from the server's local date.
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(DateTime.UtcNow));
        var resultado = await fachada.IngresosDeclaradosAsync(
            UsuarioId(), empresa, ejercicio, hoy, ct);
        if (resultado is null)
        {
            contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // The link uses the year in the reply, so it names a concrete year even when the caller
        // omitted it.
        var enlace = enlaces.Absoluto(
            $"/Reportes/IngresosDeclarados?EmpresaId={empresa}&Ejercicio={resultado.Ejercicio}");
        return Respuesta(new { reporte = resultado, enlace });
    }

    /// <summary>El año no puede ser anterior a 2000 ni futuro.</summary>
    private static bool ValidarAnio(int anio, DateTime hoy, out string error)
    {
        // error is assigned on every path because it is an out parameter; empty means no error.
        error = "";
        // The range is inclusive: 2000 and the current year pass, while 1999 or next year fail.
        if (anio < AnioMinimo || anio > hoy.Year)
        {
            error = $"El año debe estar entre {AnioMinimo} y el año en curso.";
            return false;
        }
        return true;
    }

    /// <summary>Año y mes por omisión al mes anterior; si dan mes a mano, deben ser válidos.</summary>
    private static bool ValidarPeriodoMensual(int? anio, int? mes, out int anioUsado, out int mesUsado, out string error)
    {
        // Reads its own clock instead of taking today as a parameter, so each caller's year check
        // uses this value.
        var hoy = DateTime.Today;
        // AddMonths rolls over the year. In January the previous month is December of last year,
        // so the defaults become last year and 12.
        var mesAnterior = hoy.AddMonths(-1);
        // A month given without a year takes the previous month's year. In January, mes=5 alone
        // therefore picks May of last year.
        anioUsado = anio ?? mesAnterior.Year;
        // When a year comes without a month, 0 only fills the out parameter. The check below
        // rejects that case before the value is used.
        mesUsado = mes ?? (anio is null ? mesAnterior.Month : 0);
        error = "";
        // Only an explicit month is range-checked; the default month always comes from a real
        // date.
        if (mes is { } m && (m < 1 || m > 12))
        {
            error = "El mes debe ser de 1 a 12.";
            return false;
        }
        // Unlike reporte_iva, a year on its own is not read as a whole year here. These reports
        // are monthly only.
        if (mes is null && anio is not null)
        {
            error = "Indica también el mes (1 a 12).";
            return false;
        }
        // The final step checks the year's range and returns its result and message.
        return ValidarAnio(anioUsado, hoy, out error);
    }

    /// <summary>Rango iso opcional; por omisión, disponible del 1 del mes en curso a hoy.</summary>
    private static bool ValidarRangoFechas(
        string? desde, string? hasta, DateTime hoy,
        out DateOnly inicio, out DateOnly fin, out string error)
    {
        error = "";
        // The defaults are set before parsing, so a blank argument keeps them. Parsing overwrites
        // an end only when text was given.
        inicio = new DateOnly(hoy.Year, hoy.Month, 1);
        fin = DateOnly.FromDateTime(hoy);
        // The exact yyyy-MM-dd pattern with the invariant culture rejects forms such as 2026/01/05
        // or missing leading zeros.
        if (!string.IsNullOrWhiteSpace(desde) &&
            !DateOnly.TryParseExact(desde.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out inicio))
        {
            error = "La fecha desde debe tener formato aaaa-mm-dd.";
            return false;
        }
        if (!string.IsNullOrWhiteSpace(hasta) &&
            !DateOnly.TryParseExact(hasta.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fin))
        {
            error = "La fecha hasta debe tener formato aaaa-mm-dd.";
            return false;
        }
        // Equal dates are allowed, giving a one-day range. A future desde with no hasta fails,
        // because fin defaults to today.
        if (inicio > fin)
        {
            error = "La fecha desde es posterior a la fecha hasta.";
            return false;
        }
        return true;
    }

    /// <summary>Fecha en formato iso opcional; si no viene, queda la predeterminada.</summary>
    private static bool ValidarFecha(
        string? texto, DateOnly predeterminada, string nombre,
        out DateOnly fecha, out string error)
    {
        error = "";
        // The default is assigned first, so a blank text returns true with the default date.
        fecha = predeterminada;
        if (string.IsNullOrWhiteSpace(texto))
            return true;
        if (DateOnly.TryParseExact(texto.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
            return true;
        error = $"La {nombre} debe tener formato aaaa-mm-dd.";
        // A failed TryParseExact leaves fecha at default(DateOnly). The default is restored so the
        // out value is never that minimum date.
        fecha = predeterminada;
        return false;
    }

    /// <summary>RFC de la contraparte opcional; validado en forma. Null si se omitió.</summary>
    private static bool ValidarRfc(string? entrada, out string? rfc, out string error)
    {
        error = "";
        // null is the "no filter" result the callers test to decide whether to add Contrapartes to
        // the link.
        rfc = null;
        if (string.IsNullOrWhiteSpace(entrada))
            return true;
        // Trimmed and upper-cased before validation, so the facade and the link always get the
        // upper-case form.
        rfc = entrada.Trim().ToUpperInvariant();
        if (CatalogoSat.EsRfcValido(rfc))
            return true;
        // Reset on failure so that a rejected RFC is not returned as if it were a filter.
        rfc = null;
        error = "El RFC de la contraparte no es válido (12 o 13 letras y números).";
        return false;
    }

    /// <summary>Fecha en formato iso aaaa-mm-dd.</summary>
    private static string Fecha(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Id del usuario autenticado.</summary>
    private int? UsuarioId()
    {
        // Reads the sub claim. The result is null when there is no HttpContext, no claim, or a
        // value that is not an integer, and that null is passed to the facade as is.
        var id = http.HttpContext?.User.FindFirst("sub")?.Value;
        return int.TryParse(id, out var n) ? n : null;
    }

    /// <summary>
    /// Shared by all responses. The web defaults give camelCase names, and the relaxed encoder
    /// leaves accented letters such as ó unescaped in the JSON text.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The whole report becomes a single text block of JSON, and IsError is left unset.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }]
    };

    /// <summary>
    /// Errors are plain text rather than JSON, with IsError set so the client sees the tool call as
    /// failed.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }]
    };
}
