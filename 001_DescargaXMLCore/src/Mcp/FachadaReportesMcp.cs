using DescargaXML.Core.Acceso;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Diot;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Reportes.Anticipos;
using DescargaXML.Core.Reportes.EstadoCuenta;
using DescargaXML.Core.Reportes.Nomina;
using DescargaXML.Core.Reportes.Relacionados;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Las consultas de los reportes financieros y fiscales (IVA, DIOT, estado de cuenta,
/// ingresos, anticipos, antigüedad de saldos, carga al ADD y nómina) ya calculadas, listas
/// para que las lea el asistente por medio de una herramienta MCP.
///
/// Son la misma fuente que usan los reportes del portal: no lee XML ni recalcula nada.
/// Cada método devuelve la fotografía de una página concreta: los criterios que arman el
/// filtro, el universo, los totales y hasta
/// <see cref="TopeRenglones"/> renglones.
///
/// Dos reglas de interpretación, que conviene no olvidar:
/// - Los totales vienen del reporte completo, no de los renglones que se imprimen. Cuando hay
///   más renglones que el tope, el resumen sigue siendo exacto aunque no estén todas las
///   facturas.
/// - Los importes van en MXN, convertidos con el tipo de cambio del propio CFDI, que es como
///   declara una empresa mexicana. Los CFDI en moneda extranjera <b>sin</b> tipo de cambio no se
///   ignoran: se cuentan aparte (<c>Avisos</c> y <c>SinTipoCambio</c>), para que la cifra no
///   parezca completa cuando falta información.
///
/// El alcance es el del usuario: para una empresa que no vea, el método devuelve null.
/// </summary>
public sealed class FachadaReportesMcp
{
    private readonly AppDbContext kbq;
    private readonly ReporteIvaPorPeriodo kbr;
    private readonly ServicioDeterminacionIva kbs;
    private readonly ServicioDiot kbt;
    private readonly ReporteEstadoCuentaFacturas kbu;
    private readonly ReporteIngresosEgresos kbv;
    private readonly ReporteAnticipos kbw;
    private readonly ReporteEstadoCuenta kbx;
    private readonly ServicioReporteNomina kby;
    private readonly ReporteDocumentosRelacionados kbz;
    private readonly ReporteContabilizacion kca;
    private readonly ReporteConciliacionDalriren kcb;
    private readonly ReporteIngresosDeclarados kcc;

    /// <summary>
    /// Tope de renglones por respuesta, para no mandar al modelo lo que no cabe en su ventana de
    /// contexto. El aviso del recorte le dice al usuario cuántos quedaron afuera.
    /// </summary>
    public const int TopeRenglones = 200;

    /// <summary>
    /// El aviso que acompaña a un mes cuyo resultado todavía no está disponible.
    /// </summary>
    public const string AvisoResultadoNoDisponible =
        "El resultado de este cierre todavía no está disponible; vuelve en unos minutos.";

    public FachadaReportesMcp(
        AppDbContext db,
        ReporteIvaPorPeriodo iva,
        ServicioDeterminacionIva determinacion,
        ServicioDiot diot,
        ReporteEstadoCuentaFacturas estadoCuenta,
        ReporteIngresosEgresos ingresos,
        ReporteAnticipos anticipos,
        ReporteEstadoCuenta antiguedad,
        ServicioReporteNomina nomina,
        ReporteDocumentosRelacionados relacionados,
        ReporteContabilizacion contabilidad,
        ReporteConciliacionDalriren conciliacion,
        ReporteIngresosDeclarados ingresosDeclarados)
    {
        kbq = db;
        kbr = iva;
        kbs = determinacion;
        kbt = diot;
        kbu = estadoCuenta;
        kbv = ingresos;
        kbw = anticipos;
        kbx = antiguedad;
        kby = nomina;
        kbz = relacionados;
        kca = contabilidad;
        kcb = conciliacion;
        kcc = ingresosDeclarados;
    }

    /// <summary>
    /// El reporte de IVA por periodo de una empresa: trasladado, acreditable y la diferencia
    /// por mes del año, con lo que quedó en notas de crédito y en IVA de importación.
    ///
    /// El flujo de efectivo es el que usa el reporte de la página: facturas I y notas de
    /// crédito E en PUE se amarran al mes de su fecha de emisión, complementos de pago P al
    /// mes de su fecha de pago, las PPD no entran.
    /// </summary>
    public async Task<ReporteIvaMcp?> IvaAsync(
        int? usuarioId, int empresaId, int anio, int? mes,
        bool considerarNotas, string? rfc, DateTime hoy,
        CancellationToken ct, bool incluirImportacion = true)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var (desde, hasta) = TableroEmpresa.Periodo(anio, mes, hoy);
        var filtro = new FiltroReporte(new[] { empresaId }, desde, hasta)
        {
            Contrapartes = Contraparte(rfc)
        };

        var filas = await kbr.GenerarAsync(filtro, ct, considerarNotas, incluirImportacion);
        var rfcEmpresa = await Rfc(empresaId, ct);
        // The count of CFDI without an exchange rate is summed over all months. It drives both the
        // notice and the total.
        var sinTipoCambio = filas.Sum(f => f.SinTipoCambio);

        var avisos = new List<string>();
        if (sinTipoCambio > 0)
        {
            avisos.Add($"{sinTipoCambio} CFDI en moneda extranjera sin tipo de cambio no se sumaron.");
        }

        // Los criterios del reporte, que son los mismos de la página.
        var criterios = new List<string>
        {
            "Flujo de efectivo: facturas I y notas de crédito E PUE por fecha de emisión; " +
            "complementos de pago P por fecha de pago. Las PPD no entran.",
            "Trasladado: la empresa es emisor. Acreditable: la empresa es receptor.",
            "Importes en MXN con el tipo de cambio del CFDI.",
            considerarNotas
                ? "Las notas de crédito restan en su columna."
                : "Sin notas de crédito.",
            incluirImportacion
                ? "Incluye el IVA de importación de la Determinación de IVA."
                : "Sin IVA de importación.",
        };
        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        var meses = filas.Select(f => new IvaMesMcp(
            f.Anio,
            f.Mes,
            Lado(f.Trasladado),
            Lado(f.Acreditable),
            f.Diferencia,
            f.SinTipoCambio,
            f.ImportacionAcreditable)).ToList();

        // Totals are summed over every month row before the cap. Retained VAT and retained ISR are
        // added into one figure per side.
        var totales = new TotalesIvaMcp(
            filas.Sum(f => f.Trasladado.IvaNeto),
            filas.Sum(f => f.Acreditable.IvaNeto),
            filas.Sum(f => f.Diferencia),
            filas.Sum(f => f.Trasladado.IvaRetenido + f.Trasladado.IsrRetenido),
            filas.Sum(f => f.Acreditable.IvaRetenido + f.Acreditable.IsrRetenido),
            sinTipoCambio,
            filas.Sum(f => f.ImportacionAcreditable));

        // Tope is the last argument, so any truncation notice lands after the exchange-rate
        // notice.
        return new ReporteIvaMcp(
            empresaId,
            rfcEmpresa,
            EtiquetaPeriodo(anio, mes),
            DateOnly.FromDateTime(desde),
            DateOnly.FromDateTime(hasta),
            criterios,
            avisos,
            totales,
            Tope(meses, "meses", avisos));
    }

    /// <summary>
    /// La determinación de IVA de un mes: el resultado del paso 10 (a cargo, a favor o en
    /// cero) con los pasos 1 a 9, el enganche con el mes anterior dentro del año, la
    /// aplicación del saldo a favor y el listado de renglones.
    ///
    /// Un mes cerrado se lee del congelado; uno abierto se calcula al momento, y el criterio
    /// lo dice para que el modelo no presente como definitivo lo que todavía puede moverse.
    /// </summary>
    public async Task<DeterminacionIvaMcp?> DeterminacionAsync(
        int? usuarioId, int empresaId, int anio, int mes,
        RenglonesDeterminacionMcp renglones, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var determinacion = await kbs.ObtenerAsync(empresaId, anio, mes, ct);
        var periodo = EtiquetaPeriodo(anio, mes);
        // A pending month returns an all-zero record with the pending flag set and the single
        // not-available notice, and it keeps Cerrado and Version. Resultado 0 and "en cero" agree
        // with each other. The empty row list gets a throwaway notice list because nothing there
        // can be cut and Avisos is already fixed.
        if (determinacion.SinResultado)
        {
            // El resultado del cierre todavía no está disponible. Se avisa, igual que la DIOT,
            // para que el modelo no presente los ceros como un mes sin IVA.
            return new DeterminacionIvaMcp(
                empresaId, anio, mes, periodo, true, determinacion.Cerrado, determinacion.Version,
                Metodo: "", Factor: 0, TrasladadoTasa16: 0, TrasladadoTasa8: 0, TrasladadoOtrasTasas: 0,
                Trasladado: 0, RetenidoAlContribuyente: 0, Acreditable: 0,
                AcreditableDirecto: 0, AcreditablePorProporcion: 0, AcreditableImportacion: 0,
                DiferidoQueLlega: 0, DiferidoQueSale: 0, AcreditableTotal: 0, NoAcreditable: 0,
                AntesDeSaldo: 0, SaldoAFavorDisponible: 0, SaldoAFavorAplicado: 0,
                Resultado: 0, Sentido: "en cero", SaldoRemanente: 0,
                Excluidos: new ExcluidosDeterminacionMcp(0, 0, 0),
                Criterios: Array.Empty<string>(),
                Avisos: new[] { AvisoResultadoNoDisponible },
                Renglones: Tope(
                    Array.Empty<RenglonDeterminacionMcp>(), "renglones", new List<string>()));
        }

        // Resultado is dereferenced only after SinResultado has been ruled out.
        var resultado = determinacion.Resultado!;
        var avisos = resultado.Avisos.Select(a => a.Texto).ToList();
        // Every side other than Recibido is labelled "emitido".
        var todos = resultado.Renglones.Select(c => new RenglonDeterminacionMcp(
            c.Renglon.Uuid,
            c.Renglon.Tipo,
            c.Renglon.FechaFlujo,
            c.Renglon.Contraparte,
            c.Renglon.Lado == DescargaXML.Core.Impuestos.Iva.LadoIva.Recibido ? "recibido" : "emitido",
            c.IvaEfectivo,
            c.Acreditable,
            c.NoAcreditable,
            c.Diferido,
            c.Cuenta,
            MotivoExclusion(c))).ToList();

        // Los excluidos van con su IVA que queda fuera del cálculo, con signo (la nota
        // resta, la fracción se reparte) para que sumen como en la pestaña de renglones.
        var excluidos = resultado.Renglones.Where(c => !c.Cuenta).ToList();
        // The excluded summary is built from every calculated row, before the Incluidos or
        // Excluidos choice below, so it does not change with the rows listed. Any side other than
        // Recibido counts as emitted, the same split as the "emitido" label on the rows.
        var excluidosResumen = new ExcluidosDeterminacionMcp(
            excluidos.Count,
            excluidos.Where(c => c.Renglon.Lado != DescargaXML.Core.Impuestos.Iva.LadoIva.Recibido).Sum(IvaDelExcluido),
            excluidos.Where(c => c.Renglon.Lado == DescargaXML.Core.Impuestos.Iva.LadoIva.Recibido).Sum(IvaDelExcluido));

        var criterios = new List<string>
        {
            $"Método de cálculo: {resultado.Metodo}.",
            determinacion.Cerrado
                ? $"Mes cerrado (versión {determinacion.Version}); las cifras son las congeladas en el cierre."
                : "Mes abierto: las cifras se calculan al momento.",
            "Arrastra el saldo a favor y las retenciones diferidas de los 12 meses anteriores.",
        };

        var desglose = DesgloseAcreditableIva.De(resultado);
        // The month's creditable VAT is the gross creditable amount plus the deferred VAT arriving
        // this month minus the deferred VAT leaving it. For example, a gross of 1,000 with 200
        // arriving and 150 leaving gives 1,050. It is computed here, not read from the result, and
        // it fills AcreditableTotal.
        var acreditableDelMes = desglose.Bruto +
                                resultado.DiferidoQueLlega - resultado.DiferidoQueSale;

        // This filter only picks which rows are listed. The totals, the excluded summary and the
        // notices come from all rows, and the truncation notice counts against the filtered list.
        var listaRenglones = renglones switch
        {
            RenglonesDeterminacionMcp.Excluidos => todos.Where(x => !x.Cuenta).ToList(),
            RenglonesDeterminacionMcp.Incluidos => todos.Where(x => x.Cuenta).ToList(),
            _ => todos
        };
        if (renglones != RenglonesDeterminacionMcp.Todos)
        {
            criterios.Add(renglones == RenglonesDeterminacionMcp.Excluidos
                ? "Renglones: solo los excluidos (no suman al IVA)."
                : "Renglones: solo los incluidos (suman al IVA).");
        }

        var detalle = new DeterminacionIvaMcp(
            empresaId,
            anio,
            mes,
            periodo,
            false,
            determinacion.Cerrado,
            determinacion.Version,
            resultado.Metodo.ToString(),
            resultado.Factor,
            resultado.Trasladado16,
            resultado.Trasladado8,
            resultado.TrasladadoOtras,
            resultado.Trasladado,
            resultado.RetenidoAlContribuyente,
            desglose.Bruto,
            desglose.DirectoBruto,
            desglose.ProporcionalBruto,
            desglose.ImportacionBruto,
            resultado.DiferidoQueLlega,
            resultado.DiferidoQueSale,
            acreditableDelMes,
            resultado.NoAcreditable,
            resultado.AntesDeSaldo,
            resultado.SaldoAFavorDisponible,
            resultado.SaldoAFavorAplicado,
            resultado.Resultado,
            resultado.Resultado > 0 ? "a cargo" : resultado.Resultado < 0 ? "a favor" : "en cero",
            resultado.SaldoRemanente,
            excluidosResumen,
            criterios,
            avisos,
            Tope(listaRenglones, "renglones", avisos));
        return detalle;
    }

    /// <summary>
    /// IVA efectivo de un renglón excluido, con el signo y la fracción del propio renglón.
    /// </summary>
    private static decimal IvaDelExcluido(RenglonCalculado c)
    {
        // The amount keeps the row's sign and fraction so that excluded amounts add up like the
        // rows tab. IvaTrasladado 160 with Signo -1 and Fraccion 0.5 gives -80.
        return c.Renglon.IvaTrasladado * c.Renglon.Signo * c.Renglon.Fraccion;
    }

    /// <summary>
    /// Por qué el renglón no entra al cálculo, para que el modelo no repita el aviso
    /// "sin tipo de cambio" cuando la causa real es otra (renglón quitado a mano, equivalencia
    /// que no cuadra). Null si el renglón sí cuenta.
    /// </summary>
    private static string? MotivoExclusion(RenglonCalculado c)
    {
        if (c.Cuenta)
        {
            return null;
        }

        // The order of the checks decides which reason is shown. A manual exclusion wins over a
        // missing exchange rate or an invalid equivalence, even when the row also has those.
        // Within a manual exclusion, an explicit MotivoExclusion wins over the note, and the note
        // is trimmed before it is appended.
        if (!c.Renglon.Incluir)
        {
            if (!string.IsNullOrWhiteSpace(c.Renglon.MotivoExclusion))
            {
                return c.Renglon.MotivoExclusion;
            }

            var nota = c.Renglon.Nota;
            return string.IsNullOrWhiteSpace(nota)
                ? "Excluido a mano en la determinación"
                : $"Excluido a mano en la determinación: {nota.Trim()}";
        }

        if (c.Renglon.SinTipoCambio)
        {
            return "Sin tipo de cambio";
        }

        // A row excluded for a reason none of the checks above recognise gets the generic text.
        // The result is therefore null only for rows that count.
        return c.Renglon.EquivalenciaInvalida ? "Equivalencia inválida" : "Excluido en la determinación";
    }

    /// <summary>
    /// El reporte DIOT de un mes: el mismo archivo que baja la página, por proveedor y tipo
    /// de operación, con lo que el IVA acreditable coincide con la determinación del propio
    /// mes.
    ///
    /// Reglas que cambian las cifras (ver <see cref="ServicioDiot"/>):
    /// - Importes netos de devoluciones y notas de crédito.
    /// - Lo que no cumple requisitos o queda fuera del archivo va aparte, en BaseFuera, con
    ///   <c>Fuera</c> para auditarlo.
    /// </summary>
    public async Task<DiotMcp?> DiotAsync(
        int? usuarioId, int empresaId, int anio, int mes, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var periodo = EtiquetaPeriodo(anio, mes);
        var diot = await kbt.ObtenerAsync(empresaId, anio, mes, ct);
        // The DIOT waits on the determination of the same month. A pending result returns zeros,
        // PuedeBajar false and file totals built from an empty row list.
        if (diot.Determinacion.SinResultado)
        {
            // El resultado del cierre todavía no está disponible. Se avisa, igual que la
            // determinación de IVA, en vez de presentar el mes como uno sin actividad.
            return new DiotMcp(
                empresaId, anio, mes, periodo, true, diot.Determinacion.Cerrado, false,
                DescargaXML.Core.Impuestos.Diot.TotalesTasaDiot.De(
                    Array.Empty<DescargaXML.Core.Impuestos.Diot.RenglonDiot>()),
                Acreditable: 0, NoAcreditable: 0, NoCumpleRequisitos: 0, BaseFuera: 0,
                FueraDelArchivo: 0, DiferenciaRedondeoAcreditable: 0,
                Criterios: Array.Empty<string>(), Avisos: new[] { AvisoResultadoNoDisponible },
                Renglones: Tope(Array.Empty<RenglonDiotMcp>(), "renglones", new List<string>()));
        }

        var resultado = diot.Resultado;
        var avisos = resultado.Avisos.Select(a => a.Texto).ToList();
        var lista = resultado.Renglones.Select(x => new RenglonDiotMcp(
            x.Rfc, x.Nombre, x.TipoOperacion, x.EsImportacion,
            x.Acreditable, x.NoAcreditable, x.NoCumpleRequisitos,
            x.Iva16, x.Iva8, x.IvaRetenido, x.Tasa0, x.Exentos, x.NoObjeto)).ToList();

        var criterios = new List<string>
        {
            "Renglón por proveedor y tipo de operación, con lo que la determinación del mismo mes acredita.",
            "Importes netos de devoluciones y notas de crédito.",
            "Lo que no cumple requisitos o queda fuera del archivo va aparte (BaseFuera).",
        };

        // Acreditable, NoAcreditable and NoCumpleRequisitos are summed over every DIOT row before
        // the cap. The file totals, BaseFuera and the rounding difference come from the service as
        // they are, and FueraDelArchivo is only the count of Fuera.
        return new DiotMcp(
            empresaId,
            anio,
            mes,
            periodo,
            false,
            diot.Determinacion.Cerrado,
            resultado.PuedeBajar,
            resultado.TotalesArchivo,
            resultado.Renglones.Sum(x => x.Acreditable),
            resultado.Renglones.Sum(x => x.NoAcreditable),
            resultado.Renglones.Sum(x => x.NoCumpleRequisitos),
            resultado.BaseFuera,
            resultado.Fuera.Count,
            resultado.DiferenciaRedondeoAcreditable,
            criterios,
            avisos,
            Tope(lista, "renglones", avisos));
    }

    /// <summary>
    /// El estado de cuenta: facturas vigentes con el pago y la nota que las liquidan y el
    /// saldo a la fecha de corte, más los pagos de otros periodos, que van aparte, y los
    /// anticipos pendientes.
    ///
    /// <paramref name="lado"/> null trae ambos lados.
    /// </summary>
    public async Task<EstadoCuentaMcp?> EstadoCuentaAsync(
        int? usuarioId, int empresaId, DateOnly desde, DateOnly hasta,
        LadoEstadoCuenta? lado, string? rfc, bool soloConSaldo, bool considerarNotas,
        CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var rfcEmpresa = await Rfc(empresaId, ct);
        var filtro = new FiltroEstadoCuentaFacturas(
            new[] { empresaId },
            desde.ToDateTime(TimeOnly.MinValue),
            hasta.ToDateTime(TimeOnly.MinValue),
            Contraparte(rfc),
            soloConSaldo,
            considerarNotas);

        var resultado = await kbu.GenerarAsync(filtro, ct);

        // Los criterios son los mismos del reporte.
        var avisos = new List<string>();
        var criterios = new List<string>
        {
            "Facturas I vigentes: clientes (emitidas) y proveedores (recibidas), con su " +
            "saldo a la fecha de corte.",
            "Pagos y notas de crédito aplicados a cada factura; los pagos de otros periodos " +
            "van aparte.",
            $"Corte: {hasta:dd/MM/yyyy}.",
            considerarNotas
                ? "Notas de crédito incluidas."
                : "Sin notas de crédito.",
        };
        if (soloConSaldo)
        {
            criterios.Add("Solo facturas con saldo.");
        }

        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        // A null lado fills both sections. A specific side leaves the other section null rather
        // than empty, for invoices and for advances alike.
        SeccionEstadoMcp? clientes = lado is null or LadoEstadoCuenta.Clientes
            ? Seccion(resultado.Emitidas, avisos, "clientes")
            : null;
        SeccionEstadoMcp? proveedores = lado is null or LadoEstadoCuenta.Proveedores
            ? Seccion(resultado.Recibidas, avisos, "proveedores")
            : null;

        // The advances window ignores desde. It runs from 1 January of the year before the cut-off
        // up to the cut-off, so any cut-off in year Y starts it on 1 January of Y-1. The window is
        // added to the criteria so the range can be stated.
        var anticiposDesde = InicioVentanaAnticipos(hasta);
        criterios.Add(
            $"Anticipos pendientes del {anticiposDesde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.");

        // Only pending advances enter the account statement, whatever soloConSaldo says. The state
        // and UUID filters stay open.
        var filtroAnticipos = new ParametrosAnticipos(
            new[] { empresaId },
            anticiposDesde.ToDateTime(TimeOnly.MinValue),
            hasta.ToDateTime(TimeOnly.MinValue),
            Contraparte(rfc),
            Estados: null,
            Uuid: null,
            SoloPendientes: true);

        var anticiposResultado = await kbw.GenerarAsync(filtroAnticipos, ct);

        SeccionAnticiposMcp? anticiposClientes = lado is null or LadoEstadoCuenta.Clientes
            ? SeccionDeAnticipos(anticiposResultado.Emitidas, avisos, "clientes")
            : null;
        SeccionAnticiposMcp? anticiposProveedores = lado is null or LadoEstadoCuenta.Proveedores
            ? SeccionDeAnticipos(anticiposResultado.Recibidas, avisos, "proveedores")
            : null;

        return new EstadoCuentaMcp(
            empresaId, rfcEmpresa, desde, hasta, criterios, avisos,
            clientes, proveedores, anticiposClientes, anticiposProveedores);
    }

    /// <summary>
    /// La antigüedad de saldos: por cada contraparte con saldo a la fecha de corte, el saldo
    /// repartido por antigüedad en cuatro rangos (0-30, 31-60, 61-90, 90+), de un solo lado.
    /// </summary>
    public async Task<AntiguedadSaldosMcp?> AntiguedadSaldosAsync(
        int? usuarioId, int empresaId, DateOnly fechaCorte, LadoEstadoCuenta lado,
        string? rfc, bool soloConSaldo, bool considerarNotas, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var rfcEmpresa = await Rfc(empresaId, ct);

        var filtro = new ParametrosEstadoCuenta(
            new[] { empresaId },
            lado,
            fechaCorte.ToDateTime(TimeOnly.MinValue),
            Contraparte(rfc),
            soloConSaldo,
            considerarNotas);

        var resultado = await kbx.GenerarAsync(filtro, ct);

        var avisos = new List<string>();
        // Payments or credit notes without an invoice are not in the summary. The notice gives
        // their count so that the totals are not read as complete.
        if (resultado.SinFactura.Count > 0)
        {
            avisos.Add(
                $"Hay {resultado.SinFactura.Count} pagos o notas de crédito sin factura en el " +
                "sistema; no están en el resumen (la página los muestra aparte).");
        }

        var criterios = new List<string>
        {
            lado == LadoEstadoCuenta.Clientes
                ? "Facturas I emitidas (clientes) con saldo a la fecha de corte, por contraparte y moneda."
                : "Facturas I recibidas (proveedores) con saldo a la fecha de corte, por contraparte y moneda.",
            "Saldo por antigüedad: 0-30, 31-60, 61-90 y más de 90 días.",
            $"Corte: {fechaCorte:dd/MM/yyyy}.",
            considerarNotas ? "Notas de crédito incluidas." : "Sin notas de crédito.",
        };
        if (soloConSaldo)
        {
            criterios.Add("Solo contrapartes con saldo.");
        }

        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        // Amounts stay in their own currency. Totals are therefore grouped by currency instead of
        // added across currencies, and they are listed in currency order ignoring case.
        var totales = resultado.Resumen
            .GroupBy(x => x.Moneda)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TotalAntiguedadMcp(
                g.Key,
                g.Sum(x => x.Facturas),
                g.Sum(x => x.Total),
                g.Sum(x => x.Pagado),
                g.Sum(x => x.Notas),
                g.Sum(x => x.Saldo),
                g.Sum(x => x.De0a30),
                g.Sum(x => x.De31a60),
                g.Sum(x => x.De61a90),
                g.Sum(x => x.Mas90)))
            .ToList();

        var filas = resultado.Resumen.Select(x => new RenglonAntiguedadMcp(
            x.RfcContraparte,
            x.NombreContraparte,
            x.Moneda,
            x.Facturas,
            x.Total,
            x.Pagado,
            x.Notas,
            x.Saldo,
            x.De0a30,
            x.De31a60,
            x.De61a90,
            x.Mas90)).ToList();

        return new AntiguedadSaldosMcp(
            empresaId,
            rfcEmpresa,
            lado == LadoEstadoCuenta.Clientes ? "clientes" : "proveedores",
            fechaCorte,
            criterios,
            avisos,
            totales,
            Tope(filas, "contrapartes", avisos));
    }

    /// <summary>
    /// El reporte de anticipos: emitidos y recibidos, con su UUID, su egreso aplicado y su
    /// saldo a la fecha final, de <paramref name="desde"/> a <paramref name="hasta"/>.
    /// Con un UUID se busca ese anticipo sin el filtro de fecha inicial.
    /// </summary>
    public async Task<AnticiposMcp?> AnticiposAsync(
        int? usuarioId, int empresaId, DateOnly desde, DateOnly hasta,
        string? rfc, bool soloPendientes, string? uuid, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var rfcEmpresa = await Rfc(empresaId, ct);

        // Un UUID limpio: la búsqueda es exacta, así que un espacio alrededor lo dejaría sin
        // filas aun siendo el mismo anticipo.
        var uuidLimpio = string.IsNullOrWhiteSpace(uuid) ? null : uuid.Trim();
        var filtro = new ParametrosAnticipos(
            new[] { empresaId },
            desde.ToDateTime(TimeOnly.MinValue),
            hasta.ToDateTime(TimeOnly.MinValue),
            Contraparte(rfc),
            Estados: null,
            uuidLimpio,
            soloPendientes);

        var resultado = await kbw.GenerarAsync(filtro, ct);

        var avisos = new List<string>();
        // Invoices that apply advances which are not downloaded or are cancelled are counted over
        // both sides together, in a single notice.
        var sinAnticipo = resultado.Emitidas.SinAnticipo.Count + resultado.Recibidas.SinAnticipo.Count;
        if (sinAnticipo > 0)
        {
            avisos.Add(
                $"Hay {sinAnticipo} facturas que aplican anticipos no descargados o cancelados; " +
                "esas aplicaciones no se listan aquí (la página las muestra aparte).");
        }

        var criterios = new List<string>
        {
            "Anticipos emitidos (clientes) y recibidos (proveedores), con su egreso aplicado y su saldo a la fecha final.",
            $"Anticipos del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.",
        };
        if (soloPendientes)
        {
            criterios.Add("Solo pendientes (sin cerrar).");
        }

        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        if (uuidLimpio is not null)
        {
            // Un anticipo concreto: el filtro de fecha inicial no aplica, porque el anticipo
            // pudo quedar fuera de él.
            criterios.Add($"Un solo anticipo (UUID {uuidLimpio}): sin el filtro de fecha inicial.");
        }

        // Both sides always come back here, unlike the account statement, which can leave one out.
        var emitidos = SeccionDeAnticipos(resultado.Emitidas, avisos, "clientes");
        var recibidos = SeccionDeAnticipos(resultado.Recibidas, avisos, "proveedores");

        return new AnticiposMcp(
            empresaId, rfcEmpresa, desde, hasta, criterios, avisos, emitidos, recibidos);
    }

    /// <summary>
    /// El reporte de nómina: los recibos (CFDI de nómina emitidos por la empresa como patrón)
    /// con su desglose del complemento 1.2, por empleado o por concepto, en un periodo de
    /// fechas de PAGO. Los XML se leen al generar, no al mostrar.
    /// </summary>
    public async Task<NominaMcp?> NominaAsync(
        int? usuarioId, int empresaId, DateOnly desde, DateOnly hasta,
        string? tipoNomina, string? rfcEmpleado, bool porConcepto, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var solicitud = new SolicitudReporteNomina(
            empresaId,
            desde.ToDateTime(TimeOnly.MinValue),
            hasta.ToDateTime(TimeOnly.MinValue),
            tipoNomina,
            rfcEmpleado);

        var reporte = await kby.GenerarAsync(solicitud, ct);
        var resultado = reporte.Resultado;

        var avisos = new List<string>();
        // Receipts that could not be read are left out of the totals, and the notice gives how
        // many.
        if (reporte.RecibosNoLeidos > 0)
        {
            avisos.Add($"{reporte.RecibosNoLeidos} recibos no se pudieron leer y no entran en los totales.");
        }

        // tipoNomina "E" is labelled extraordinary, any other non-null value is labelled ordinary,
        // and null covers every type.
        var criterios = new List<string>
        {
            "CFDI de nómina (N) emitidos por la empresa como patrón, vigentes, con fecha de pago en el periodo.",
            "Desglose del complemento de nómina 1.2 leído de los XML al generar.",
            tipoNomina is null ? "Todos los tipos de nómina." :
                tipoNomina == "E" ? "Nómina extraordinaria." : "Nómina ordinaria.",
        };
        if (rfcEmpleado is not null)
        {
            criterios.Add($"Empleado: {rfcEmpleado}.");
        }

        // The summary always uses the overall totals. Only the detail list changes with
        // porConcepto, and the list not chosen is null.
        var resumen = ResumenNominaDe(resultado.Totales);

        if (porConcepto)
        {
            var filasConcepto = resultado.PorConcepto
                .Select(f => new FilaConceptoNominaMcp(
                    f.Seccion, f.Tipo, f.Concepto, f.Empleados, f.Recibos, f.Gravado, f.Exento, f.Importe))
                .ToList();

            return new NominaMcp(
                empresaId,
                reporte.EmpresaRfc,
                desde,
                hasta,
                "concepto",
                criterios,
                avisos,
                resumen,
                PorEmpleado: null,
                PorConcepto: Tope(filasConcepto, "conceptos", avisos));
        }

        var filasEmpleado = resultado.PorEmpleado
            .Select(f => new FilaEmpleadoNominaMcp(
                f.Rfc, f.Nombre, f.NumEmpleado, f.Grupo, f.RegistroPatronal, ResumenNominaDe(f.Resumen)))
            .ToList();

        return new NominaMcp(
            empresaId,
            reporte.EmpresaRfc,
            desde,
            hasta,
            "empleado",
            criterios,
            avisos,
            resumen,
            PorEmpleado: Tope(filasEmpleado, "empleados", avisos),
            PorConcepto: null);
    }

    /// <summary>
    /// Los documentos relacionados de la empresa: la cadena de CFDI ligados por
    /// CfdiRelacionados y los complementos de pago, buscada por el texto dado. La cadena se
    /// arma solo cuando hay una única coincidencia.
    /// </summary>
    public async Task<DocumentosRelacionadosMcp?> DocumentosRelacionadosAsync(
        int? usuarioId, int empresaId, string? texto, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var rfcEmpresa = await Rfc(empresaId, ct);

        var busqueda = await kbz.BuscarAsync(empresaId, texto, ct);

        var avisos = new List<string>();
        if (busqueda.Coincidencias.Count == 0)
        {
            avisos.Add(
                "No hay documentos relacionados con ese UUID o folio en esta empresa. " +
                "Consúltalo en el Historial.");
        }

        if (busqueda.HayMas)
        {
            avisos.Add(
                "Hay más de 20 coincidencias; " +
                "para una cadena concreta usa el UUID completo.");
        }

        var criterios = new List<string>
        {
            "Cadena de CFDI ligados por CfdiRelacionados y complementos de pago, dentro de la empresa.",
            "Solo CFDI con al menos una liga; los que no tienen se consultan en el Historial.",
        };

        // Solo con una coincidencia exacta: con coincidencias de sobra, la cadena de una al azar
        // sería engañosa, y el modelo puede pedirla después con el UUID.
        CadenaRelacionadaMcp? cadena = null;
        // The chain is built only for exactly one match with no further matches pending. Zero or
        // several matches return just the match list and its notices.
        if (busqueda.Coincidencias.Count == 1 && !busqueda.HayMas)
        {
            var resultado = await kbz.CadenaAsync(empresaId, busqueda.Coincidencias[0], ct);

            var documentos = resultado.Niveles
                .SelectMany(n => n.Documentos.Select(d => new DocumentoCadenaMcp(
                    n.Numero,
                    d.Uuid,
                    d.Descargado,
                    d.Cfdi is null ? null : CfdiRelacionado(d.Cfdi),
                    d.Ligas.Select(LigaDocumento).ToList())))
                .ToList();

            // The chain can be cut twice: by the service (Truncada, with the notice below) and by
            // Tope on the flattened documents, which adds a second notice. TotalDocumentos is the
            // service's figure, not the length of the list.
            if (resultado.Truncada)
            {
                avisos.Add(
                    "La cadena es muy grande y se recortó; la página la muestra con el mismo tope.");
            }

            cadena = new CadenaRelacionadaMcp(
                CfdiRelacionado(resultado.Partida),
                resultado.TotalDocumentos,
                Tope(documentos, "documentos de la cadena", avisos),
                resultado.Truncada);
        }

        return new DocumentosRelacionadosMcp(
            empresaId,
            rfcEmpresa,
            criterios,
            avisos,
            busqueda.HayMas,
            busqueda.Coincidencias.Select(CfdiRelacionado).ToList(),
            cadena);
    }

    /// <summary>
    /// La contabilización: los CFDI vigentes del periodo con las pólizas que los registran,
    /// pagos y nóminas por fecha de pago y el resto por fecha de emisión, con filtro opcional
    /// de contabilizados o sin contabilizar.
    /// </summary>
    public async Task<ContabilizacionMcp?> ContabilizacionAsync(
        int? usuarioId, int empresaId, DateOnly desde, DateOnly hasta,
        ContabilizadoFiltro contabilizado, string? rfc, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var rfcEmpresa = await Rfc(empresaId, ct);
        var filtro = new FiltroReporte(new[] { empresaId }, desde.ToDateTime(TimeOnly.MinValue), hasta.ToDateTime(TimeOnly.MinValue))
        {
            Contrapartes = Contraparte(rfc),
            Contabilizado = contabilizado
        };

        var resultado = await kca.GenerarAsync(filtro, ct);

        var avisos = new List<string>();
        // Each omitted company becomes its own notice with its reason. Notices about the
        // accounting base share one hint that points to the company's Accounting section.
        avisos.AddRange(resultado.Omitidas.Select(o => $"La empresa no se incluye: {o.Motivo}."));
        avisos.AddRange(resultado.Avisos.Select(a =>
            TextosBaseContable.Aviso(a, "Revisa la sección Contabilidad de la empresa.")));

        var criterios = new List<string>
        {
            "CFDI vigentes, con las pólizas de CONTPAQi Contabilidad que los registran.",
            "Pagos y nóminas por fecha de pago; el resto por fecha de emisión.",
            $"Del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.",
        };
        // Any other filter value adds no criterion.
        if (contabilizado == ContabilizadoFiltro.Si)
        {
            criterios.Add("Solo contabilizados.");
        }
        else if (contabilizado == ContabilizadoFiltro.No)
        {
            criterios.Add("Solo sin contabilizar.");
        }

        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        var totales = resultado.Resumen
            .Select(x => new TotalContabilizacionMcp(
                x.Moneda, x.Cfdis, x.Contabilizados, x.NoContabilizados,
                x.TotalContabilizado, x.TotalNoContabilizado))
            .ToList();

        var filas = resultado.Filas
            .Select(f => new FilaContabilizacionMcp(
                f.Fecha, f.SerieFolio, f.Uuid, f.Tipo, f.RfcContraparte, f.NombreContraparte,
                f.Estatus, f.Moneda, f.TipoCambio, f.Total, f.Contabilizacion,
                f.TipoPoliza, f.FolioPoliza, f.Periodo))
            .ToList();

        return new ContabilizacionMcp(
            empresaId,
            rfcEmpresa,
            desde,
            hasta,
            criterios,
            avisos,
            totales,
            Tope(filas, "renglones", avisos));
    }

    /// <summary>
    /// La conciliación de una empresa contra el ADD: el estado de carga de cada CFDI, con el
    /// conteo por estado y los CFDI con error de carga. Es estado local: no consulta el
    /// catálogo del ADD.
    /// </summary>
    public async Task<ConciliacionAddMcp?> ConciliacionAddAsync(
        int? usuarioId, int empresaId, DateOnly desde, DateOnly hasta, string? rfc,
        CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        // FirstAsync throws, rather than returning null, when no company has this id. A missing
        // company therefore shows up as an exception, not as the null used for denied access.
        var empresa = await kbq.Empresas
            .AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new { e.Rfc, e.GuidEmpresaDalriren })
            .FirstAsync(ct);

        var filtro = new FiltroReporte(
            new[] { empresaId },
            desde.ToDateTime(TimeOnly.MinValue),
            hasta.ToDateTime(TimeOnly.MinValue))
        {
            Contrapartes = Contraparte(rfc)
        };

        var filas = await kcb.GenerarAsync(filtro, ct);

        var avisos = new List<string>();
        // Without an ADD configured the notice is added, but the counts and errors are still built
        // and returned.
        if (string.IsNullOrWhiteSpace(empresa.GuidEmpresaDalriren))
        {
            avisos.Add(
                "La empresa no tiene ADD configurado; no hay CFDI que conciliar con el ADD.");
        }

        var criterios = new List<string>
        {
            "Estado de carga de cada CFDI en Control Agent, no contra el catálogo del ADD.",
            $"Del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.",
        };
        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        // Every CFDI state appears once, even with a zero count, because a state missing from a
        // row's dictionary counts as 0. The list length therefore follows the enum.
        var conteos = Enum.GetValues<EstadoCfdi>()
            .Select(e => new EstadoConteoMcp(
                NombreEstadoCfdi(e),
                filas.Sum(f => f.ConteoPorEstado.GetValueOrDefault(e))))
            .ToList();

        var errores = filas
            .SelectMany(f => f.Errores)
            .Select(e => new ErrorCargaAddMcp(
                e.Uuid, e.Fecha, e.UltimoError, e.Intentos, e.CfdiId))
            .ToList();

        return new ConciliacionAddMcp(
            empresaId,
            empresa.Rfc,
            desde,
            hasta,
            criterios,
            avisos,
            conteos,
            Tope(errores, "CFDI con error de carga al ADD", avisos));
    }

    /// <summary>
    /// Los ingresos de cada declaración mensual del ejercicio contra los CFDI I emitidos del
    /// mes, con sus resoluciones. Solo lo ya leído: si hay declaraciones descargadas sin leer,
    /// lo dice en los avisos en vez de presentar esos meses como si no existiera declaración.
    /// </summary>
    public async Task<IngresosDeclaradosMcp?> IngresosDeclaradosAsync(
        int? usuarioId, int empresaId, int? ejercicio, DateOnly hoy, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var ejerciciosEnBase = await kcc.EjerciciosAsync(empresaId, ct);
        // The year choices always include the current year, even with no data for it. Duplicates
        // are removed and the newest year comes first.
        var ejercicios = ejerciciosEnBase
            .Append(hoy.Year)
            .Distinct()
            .OrderByDescending(x => x)
            .ToList();

        // Without an explicit year, the first year the service lists is used, or the current year
        // when the company has none.
        var anio = ejercicio ?? (ejerciciosEnBase.Count > 0 ? ejerciciosEnBase[0] : hoy.Year);
        var reporte = await kcc.GenerarAsync(empresaId, anio, hoy, ct);
        // A null report is returned as null, the same answer as denied access.
        if (reporte is null)
        {
            return null;
        }

        var resoluciones = await kcc.ResolucionesAsync(reporte, ct);

        var avisos = new List<string>();
        // Unread declarations are counted for the whole company, not only for the selected year.
        var sinLeer = await ServicioIngresosDeclaracion.SinLeerDeEmpresa(kbq, empresaId)
            .CountAsync(ct);
        if (sinLeer > 0)
        {
            avisos.Add(
                $"Hay {sinLeer} declaraciones mensuales descargadas sin leer; sus ingresos no " +
                "aparecen aquí. Abre la página de ingresos declarados para que Control Agent las lea.");
        }

        // Los criterios son los mismos de la página.
        var criterios = new List<string>
        {
            "Ingresos nominales de cada declaración mensual contra los CFDI I emitidos vigentes " +
            "del mes (XML).",
            "Solo lo ya leído: esta consulta no lee declaraciones nuevas.",
        };

        var meses = resoluciones.Meses.Select(m => new MesIngresosMcp(
            m.Mes,
            NombreEstadoMes(m.Estado),
            m.Declaracion?.NumeroOperacion,
            m.Declaracion?.TipoDeclaracion,
            m.Declaracion?.FechaPresentacion,
            m.Motivo,
            m.Facturados,
            m.Xml.Facturados,
            m.Xml.Vigentes,
            m.Xml.SinTipoCambio,
            m.Diferencia,
            m.NoCoincide,
            m.Nominales,
            m.DiferenciaNominales,
            m.NominalesNoCoinciden,
            m.Disminuir,
            m.Adicionales)).ToList();

        var listaResoluciones = resoluciones.Resoluciones
            .Select(x => new ResolucionIngresosMcp(
                x.Mes,
                x.Diferencia,
                NombreEstadoResolucion(x.Estado),
                x.Nota,
                x.Usuario,
                x.FechaUtc))
            .ToList();

        var resultado = new IngresosDeclaradosMcp(
            empresaId,
            resoluciones.Rfc,
            anio,
            ejercicios,
            criterios,
            avisos,
            resoluciones.ConceptosDisminuir,
            resoluciones.ConceptosAdicionales,
            meses,
            listaResoluciones);
        return resultado;
    }

    /// <summary>
    /// Values not listed fall back to the enum name, here and in the two maps below. A new member
    /// still shows text instead of failing.
    /// </summary>
    private static string NombreEstadoCfdi(EstadoCfdi e) => e switch
    {
        EstadoCfdi.Conocido => "conocido",
        EstadoCfdi.Descargado => "descargado",
        EstadoCfdi.CargadoDalriren => "cargado en el ADD",
        EstadoCfdi.ErrorDescarga => "error de descarga",
        EstadoCfdi.ErrorCargaDalriren => "error de carga al ADD",
        _ => e.ToString()
    };

    private static string NombreEstadoMes(EstadoMesIngresos e) => e switch
    {
        EstadoMesIngresos.Futuro => "futuro",
        EstadoMesIngresos.SinDeclaracion => "sin declaración",
        EstadoMesIngresos.SinPdf => "sin PDF",
        EstadoMesIngresos.SinLeer => "sin leer",
        EstadoMesIngresos.PersonaFisica => "persona física",
        EstadoMesIngresos.SinSeccion => "sin sección de ingresos",
        EstadoMesIngresos.NoCuadra => "no cuadra",
        EstadoMesIngresos.Leido => "leído",
        _ => e.ToString()
    };

    private static string NombreEstadoResolucion(EstadoResolucionMes e) => e switch
    {
        EstadoResolucionMes.SinEvaluar => "sin evaluar",
        EstadoResolucionMes.Abierto => "abierto",
        EstadoResolucionMes.Resuelto => "resuelto",
        _ => e.ToString()
    };

    /// <summary>
    /// Los ingresos y egresos: I y E por fecha de emisión y P y N por fecha de pago, con las
    /// notas de crédito (E) restando en su columna de netos y sin tocar las transferencias
    /// (T). Importes en MXN con el tipo de cambio del CFDI; los CFDI sin tipo de cambio en una
    /// moneda extranjera no se suman y se cuentan aparte (SinTipoCambio y un aviso).
    /// </summary>
    public async Task<IngresosEgresosMcp?> IngresosEgresosAsync(
        int? usuarioId, int empresaId, DateOnly desde, DateOnly hasta,
        string? metodoPago, string? rfc, CancellationToken ct)
    {
        if (!await PuedeAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var rfcEmpresa = await Rfc(empresaId, ct);
        var filtro = new FiltroReporte(new[] { empresaId }, desde.ToDateTime(TimeOnly.MinValue), hasta.ToDateTime(TimeOnly.MinValue))
        {
            MetodoPago = metodoPago,
            Contrapartes = Contraparte(rfc)
        };

        var filas = await kbv.GenerarAsync(filtro, ct);
        var sinTipoCambio = filas.Sum(f => f.SinTipoCambio);

        var avisos = new List<string>();
        if (sinTipoCambio > 0)
        {
            avisos.Add($"{sinTipoCambio} CFDI en moneda extranjera sin tipo de cambio no se sumaron.");
        }

        // Los criterios son los mismos de la página.
        var criterios = new List<string>
        {
            "I y E por fecha de emisión; P y N por fecha de pago; T (traslado) no entra.",
            "Las notas de crédito (E) restan en su columna de netos.",
            "Importes en MXN con el tipo de cambio del CFDI.",
        };
        if (metodoPago is not null)
        {
            criterios.Add($"Método de pago: {metodoPago}.");
        }

        if (rfc is not null)
        {
            criterios.Add($"Contraparte: {rfc}.");
        }

        var lista = filas.Select(f => new FilaIngresosMcp(
            f.Anio,
            f.Mes,
            f.TipoComprobante,
            f.TotalIngresos,
            f.TotalEgresos,
            f.NotasCreditoEmitidas,
            f.NotasCreditoRecibidas,
            f.IngresosNetos,
            f.EgresosNetos,
            f.NominaNeto,
            f.PagosRecibidos,
            f.PagosRealizados,
            f.SinTipoCambio)).ToList();

        // Payroll perceptions and deductions appear only in the totals; each row carries only
        // NominaNeto.
        var totales = new TotalesIngresosMcp(
            filas.Sum(f => f.TotalIngresos),
            filas.Sum(f => f.NotasCreditoEmitidas),
            filas.Sum(f => f.IngresosNetos),
            filas.Sum(f => f.TotalEgresos),
            filas.Sum(f => f.NotasCreditoRecibidas),
            filas.Sum(f => f.EgresosNetos),
            filas.Sum(f => f.NominaPercepciones),
            filas.Sum(f => f.NominaDeducciones),
            filas.Sum(f => f.NominaNeto),
            filas.Sum(f => f.PagosRecibidos),
            filas.Sum(f => f.PagosRealizados),
            sinTipoCambio);

        return new IngresosEgresosMcp(
            empresaId,
            rfcEmpresa,
            desde,
            hasta,
            criterios,
            avisos,
            totales,
            Tope(lista, "renglones", avisos));
    }

    private static SeccionEstadoMcp Seccion(
        SeccionEstadoCuenta s,
        List<string> avisos,
        string nombre)
    {
        var facturas = s.Facturas.Select(x => new FacturaEstadoMcp(
            x.Uuid,
            x.Fecha,
            x.SerieFolio,
            x.RfcContraparte,
            x.NombreContraparte,
            x.Moneda,
            x.Total,
            x.Pagado,
            x.Notas,
            x.Saldo,
            x.Estado,
            x.Dias)).ToList();

        var pagos = s.PagosOtrosPeriodos.Pagos.Select(p => new PagoOtroPeriodoMcp(
            p.Uuid,
            p.FechaPago,
            p.SerieFolio,
            p.RfcContraparte,
            p.Moneda,
            p.Importe,
            p.FacturasDelPeriodo)).ToList();

        // Invoices and other-period payments are capped separately, and each adds its own notice
        // named after the side. The section totals are passed on from the report unchanged.
        return new SeccionEstadoMcp(
            s.Totales,
            Tope(facturas, "facturas de " + nombre, avisos),
            s.PagosOtrosPeriodos.Totales,
            Tope(pagos, "pagos de otros periodos de " + nombre, avisos));
    }

    /// <summary>
    /// El inicio de la ventana de anticipos del estado de cuenta: el 1 de enero del año
    /// anterior al del corte.
    /// </summary>
    public static DateOnly InicioVentanaAnticipos(DateOnly hasta)
    {
        // The result is always 1 January of hasta.Year - 1. The day and month of the cut-off play
        // no part.
        return new DateOnly(hasta.Year - 1, 1, 1);
    }

    private static SeccionAnticiposMcp SeccionDeAnticipos(
        SeccionAnticipos s,
        List<string> avisos,
        string nombre)
    {
        var anticipos = s.Anticipos.Select(a => new AnticipoMcp(
            a.Uuid,
            a.Fecha,
            a.SerieFolio,
            a.RfcContraparte,
            a.NombreContraparte,
            a.Moneda,
            a.Total,
            a.Facturas,
            a.Egresos,
            a.Saldo,
            NombresAnticipo.Estado(a.Estado),
            a.Dias)).ToList();

        return new SeccionAnticiposMcp(
            s.Totales,
            Tope(anticipos, "anticipos de " + nombre, avisos));
    }

    private static ResumenNominaMcp ResumenNominaDe(ResumenNomina r)
    {
        return new ResumenNominaMcp(
            r.Recibos,
            r.Gravadas,
            r.Exentas,
            r.OtrosPagos,
            r.IsrRetenido,
            r.Imss,
            r.OtrasDeducciones,
            r.Subsidio,
            r.Percepciones,
            r.Deducciones,
            r.Neto);
    }

    private static CfdiRelacionadoMcp CfdiRelacionado(DatosCfdiCadena c)
    {
        return new CfdiRelacionadoMcp(
            c.CfdiId,
            c.Uuid,
            c.TipoComprobante,
            c.SerieFolio,
            c.Fecha,
            c.FechaPago,
            c.RfcEmisor,
            c.NombreEmisor,
            c.RfcReceptor,
            c.NombreReceptor,
            c.Total,
            c.Moneda,
            c.EsCancelado);
    }

    /// <summary>
    /// Menciona becomes "menciona" and every other direction "es mencionado por". A Pago origin
    /// becomes "pago" and every other origin "relacionado".
    /// </summary>
    private static LigaDocumentoMcp LigaDocumento(LigaCadena l)
    {
        return new LigaDocumentoMcp(
            l.UuidOtro,
            l.EtiquetaOtro,
            l.Direccion == DireccionLiga.Menciona ? "menciona" : "es mencionado por",
            l.Origen == OrigenRelacion.Pago ? "pago" : "relacionado",
            l.TipoRelacion,
            l.NumParcialidad,
            l.ImportePagado,
            l.MonedaDocumento,
            l.SaldoAnterior,
            l.SaldoInsoluto,
            l.FechaPago);
    }

    /// <summary>
    /// This takes the LadoIva from Reportes, the per-side figures of the period report. It is a
    /// different type from the Impuestos.Iva LadoIva used for the sides of determination rows.
    /// </summary>
    private static LadoIvaMcp Lado(DescargaXML.Core.Reportes.LadoIva l)
    {
        return new LadoIvaMcp(
            l.Iva16,
            l.Iva8,
            l.IvaOtrasTasas,
            l.IvaPagos,
            l.IvaNotasCredito,
            l.IvaNeto,
            l.BaseNeta,
            l.IvaRetenido,
            l.IsrRetenido);
    }

    /// <summary>
    /// La contraparte puntual, o todas: MCP no filtra por varias a la vez.
    /// </summary>
    private static SeleccionLista Contraparte(string? rfc)
    {
        // A null RFC means every counterparty. Any other value filters to that single RFC, since
        // only one can be passed.
        return rfc is null ? SeleccionLista.Todas : SeleccionLista.Incluir(new[] { rfc });
    }

    private static RenglonesMcp<T> Tope<T>(IReadOnlyList<T> todos, string nombre, List<string> avisos)
    {
        // At most TopeRenglones items are kept, in their original order, and the full count goes
        // with them. For example, 250 rows give 200 shown and a notice "200 de 250". The notice
        // says the totals are those of the whole report, which holds because callers compute
        // totals from the full lists before calling this.
        var mostrados = todos.Take(TopeRenglones).ToList();
        var resultado = new RenglonesMcp<T>(mostrados, todos.Count);
        if (resultado.Recortado)
        {
            avisos.Add($"Se muestran {mostrados.Count} de {todos.Count} {nombre}; " +
                       "los totales son los del reporte completo.");
        }

        return resultado;
    }

    private static string EtiquetaPeriodo(int anio, int? mes)
    {
        // Without a month the label is only the year. With a month it is MesesEspanol.Completo's
        // text for that month followed by the year.
        return mes is int m ? $"{MesesEspanol.Completo(m)} {anio}" : $"{anio}";
    }

    private async Task<bool> PuedeAsync(int? usuarioId, int empresaId, CancellationToken ct)
    {
        // Every public method runs this check first and returns null when it fails, before
        // touching any report. A fresh AccesoEmpresas is built on each call.
        var acceso = new AccesoEmpresas(kbq, usuarioId);
        return await acceso.PuedeAsync(empresaId, ct);
    }

    private async Task<string> Rfc(int empresaId, CancellationToken ct)
    {
        // As in the ADD reconciliation, FirstAsync throws if no company has the id.
        return await kbq.Empresas
            .AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => e.Rfc)
            .FirstAsync(ct);
    }
}
