using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Infonavit;

/// <summary>Cruza los recibos timbrados del patrón contra la amortización que exigen los avisos, por registro (NRP+NSS) y bimestre.</summary>
public sealed class ValidadorAmortizaciones
{
    /// <summary>Diferencia máxima, en <b>pesos</b>, entre lo timbrado y lo esperado para dar el bimestre por cuadrado: absorbe el redondeo centavo a centavo.</summary>
    public static readonly decimal Tolerancia = 0.01m;

    /// <summary>Clave de otro pago que se toma como reembolso de la cuota: se compensa contra las retenciones.</summary>
    private const string OtroPagoReembolso = "009";

    // Claves de deducción que se tratan como un único retenido de vivienda.
    private static readonly string[] ClavesVivienda = ["009", "010"];

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;

    public ValidadorAmortizaciones(AppDbContext db, IAlmacenArchivos almacen)
    {
        _db = db;
        _almacen = almacen;
    }

    /// <summary>El Registro Patronal en forma comparable: sin espacios alrededor y en mayúsculas.</summary>
    public static string NormalizarRegistro(string? nrp) => (nrp ?? "").Trim().ToUpperInvariant();

    public async Task<IReadOnlyList<RenglonAmortizacion>> ValidarAsync(int empresaId, int ejercicio,
        int bimestre, CancellationToken ct) =>
        (await ValidarConLecturasAsync(empresaId, ejercicio, bimestre, ct)).Renglones;

    /// <summary>La validación más el balance de lecturas (fallidas e inválidas).</summary>
    public async Task<ResultadoValidacion> ValidarConLecturasAsync(int empresaId, int ejercicio,
        int bimestre, CancellationToken ct) =>
        (await ValidarBimestresAsync(empresaId, [(ejercicio, bimestre)], ct))[(ejercicio, bimestre)];

    /// <summary>Valida varios bimestres a costa de <b>una</b> lectura de los recibos y una sola lectura de avisos y valores; lo leído se reparte entre los bimestres pedidos.</summary>
    public async Task<IReadOnlyDictionary<(int Ejercicio, int Bimestre), ResultadoValidacion>> ValidarBimestresAsync(
        int empresaId, IReadOnlyList<(int Ejercicio, int Bimestre)> bimestres, CancellationToken ct)
    {
        var vacio = new ResultadoValidacion([], 0, 0);
        var resultados = new Dictionary<(int Ejercicio, int Bimestre), ResultadoValidacion>();
        if (bimestres.Count == 0) return resultados;
        var rfc = await _db.Empresas.Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);
        // The window opens at the earliest start among the requested two-month periods, so one
        // query covers all of them.
        var desde = bimestres.Min(b => Bimestres.Inicio(b.Ejercicio, b.Bimestre)).ToDateTime(TimeOnly.MinValue);
        // Margen hacia atrás para alcanzar recibos cuyo periodo termina dentro del bimestre.
        desde = desde.AddDays(-40);
        // TimeOnly.MaxValue includes the whole last day of the latest period.
        var hasta = bimestres.Max(b => Bimestres.Fin(b.Ejercicio, b.Bimestre)).ToDateTime(TimeOnly.MaxValue);
        // Y por arriba: un recibo del bimestre 4 puede traer FechaPago en el 5, y sin esto se lo come el corte.
        hasta = hasta.AddDays(70);
        // El filtro va por COALESCE(FechaPago, Fecha); el corte por bimestre se hace después, con el fin del periodo que trae el XML.
        var cfdiRows = await _db.Cfdis.AsNoTracking().Where(c =>
            c.EmpresaId == empresaId && c.TipoComprobante == "N" && c.RfcEmisor == rfc && !c.EsCancelado &&
            c.RutaArchivo != null && c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga &&
            ((c.FechaPago ?? c.Fecha) >= desde && (c.FechaPago ?? c.Fecha) <= hasta)).ToListAsync(ct);
        // With no receipts, every requested period gets an empty result with zero read failures.
        if (cfdiRows.Count == 0)
        {
            foreach (var b in bimestres) resultados[b] = vacio;
            return resultados;
        }

        // El XML se lee del almacén y se parsea del lado del cliente.
        var lectura = await LectorRecibosNomina.LeerAsync(_almacen, cfdiRows, ct);
        // Indexed by Id so each parsed receipt can recover its row's Fecha and NombreReceptor;
        // every CfdiId returned by the reader must belong to cfdiRows.
        var fechasPago = cfdiRows.ToDictionary(c => c.Id);

        // El registro patronal, el NSS y el periodo se toman de los XML, no de las columnas de la tabla.
        var leidos = new List<ReciboLeido>();
        foreach (var p in lectura.Recibos)
        {
            var n = p.Nomina; var nrp = NormalizarRegistro(n?.RegistroPatronal); var nss = n?.Empleado.NumSeguridadSocial?.Trim();
            // Receipts with no payroll node, blank NRP or NSS, or a missing period date are
            // skipped here and are not counted as invalid.
            if (n is null || nrp.Length == 0 || string.IsNullOrEmpty(nss) || n.FechaInicialPago is not { } inicio || n.FechaFinalPago is not { } fin) continue;
            var deds = n.Deducciones.Where(d => ClavesVivienda.Contains(d.TipoDeduccion)).ToList();
            // Reimbursements subtract from withholdings: deductions 009 = 1,200 and 010 = 300 with
            // other payment 009 = 100 give 1,400. The result can be negative.
            var timbrado = deds.Sum(d => d.Importe) - n.OtrosPagos.Where(o => o.TipoOtroPago == OtroPagoReembolso).Sum(o => o.Importe);
            // Sorted and distinct, for example "009/010", so the same keys always read the same.
            var claves = string.Join("/", deds.Select(d => d.TipoDeduccion).Distinct().OrderBy(x => x));
            var cfdi = fechasPago[p.CfdiId];
            // NumDiasPagados defaults to 0 when absent, and payroll type "E" (trimmed, any case)
            // marks the receipt as extraordinary.
            leidos.Add(new ReciboLeido(p.CfdiId, p.Uuid, cfdi.Fecha, nrp, nss, cfdi.NombreReceptor ?? "",
                DateOnly.FromDateTime(inicio), DateOnly.FromDateTime(fin),
                n.NumDiasPagados ?? 0, n.Empleado.SalarioBaseCotApor, timbrado, claves, string.Equals(n.TipoNomina?.Trim(), "E", StringComparison.OrdinalIgnoreCase)));
        }

        var avisos = await _db.AvisosInfonavit.AsNoTracking().Where(a => a.EmpresaId == empresaId).ToListAsync(ct);
        var valores = new ValoresVigentes(await _db.ValoresInfonavit.AsNoTracking().ToListAsync(ct));

        // Distinct makes repeated requested periods compute once; the dictionary holds one entry
        // per period.
        foreach (var (ejercicio, bimestre) in bimestres.Distinct())
        {
            var inicioBim = Bimestres.Inicio(ejercicio, bimestre);
            var finBim = Bimestres.Fin(ejercicio, bimestre);
            // El recibo pertenece al bimestre en que termina su periodo de pago.
            var idx = leidos.Where(r => r.Fin >= inicioBim && r.Fin <= finBim).ToList();
            // Fin < Inicio: el XML trae un intervalo corrupto y no se calcula nada con él. Se cuenta, no se descarta en silencio.
            var recibosInvalidos = idx.Count(r => r.Fin < r.Inicio);
            var porBimestre = idx.Where(r => r.Fin >= r.Inicio).ToList();
            if (porBimestre.Count == 0)
            {
                // LecturasFallidas counts failures for the whole read, so the same number appears
                // in every period.
                resultados[(ejercicio, bimestre)] = vacio with { LecturasFallidas = lectura.LecturasFallidas, RecibosInvalidos = recibosInvalidos };
                continue;
            }
            // The insurance amount in force at the period start applies; a missing value counts as
            // 0.
            var seguro = valores.En(ConceptoValorInfonavit.SeguroDanos, inicioBim).GetValueOrDefault();
            // Each NRP+NSS pair becomes one row. Receipts are ordered by start date, and avisos
            // match on normalized registration and exact NSS.
            var renglones = porBimestre.GroupBy(r => (r.Nrp, r.Nss))
                .Select(g => Evaluar(g.OrderBy(r => r.Inicio).ToList(),
                    avisos.Where(a => NormalizarRegistro(a.RegistroPatronal) == g.Key.Nrp && a.Nss == g.Key.Nss).ToList(),
                    valores, seguro, ejercicio, bimestre))
                .OfType<RenglonAmortizacion>()
                .OrderBy(r => r.Nombre, StringComparer.CurrentCulture).ThenBy(r => r.Nss, StringComparer.Ordinal).ToList();
            resultados[(ejercicio, bimestre)] = new ResultadoValidacion(renglones, lectura.LecturasFallidas, recibosInvalidos);
        }
        return resultados;
    }

    /// <summary>Compara lo timbrado en los recibos ordinarios del bimestre contra lo que resulta de los avisos de cada crédito, más el seguro de daños por cada crédito con amortización.</summary>
    private static RenglonAmortizacion? Evaluar(IReadOnlyList<ReciboLeido> recibos,
        IReadOnlyList<AvisoInfonavit> avisos, ValoresVigentes valores, decimal seguroUnitario,
        int ejercicio, int bimestre)
    {
        var r0 = recibos[0];
        // The name comes from the most recent receipt.
        var nombre = recibos.OrderByDescending(r => r.Fecha).First().Nombre;
        var timbrado = recibos.Where(r => !r.Extraordinaria).Sum(r => r.Timbrado);
        // Folios are listed in notice-date order.
        var folios = avisos.OrderBy(a => a.FechaAviso).Select(a => a.Folio).ToList();
        if (avisos.Count == 0)
        {
            // Recibos con descuento y ningún aviso: no hay crédito contra el cual calcular.
            if (Math.Abs(timbrado) <= Tolerancia) return null;
            // Positive withholding with no notice is a discount without a notice; a net negative
            // means a refund.
            var estatus = timbrado > 0 ? EstatusAmortizacion.SinAviso : EstatusAmortizacion.ReembolsoSinAviso;
            return new RenglonAmortizacion(r0.Nrp, r0.Nss, nombre, ejercicio, bimestre, timbrado, 0m, 0m, estatus, [.. recibos.Select(r => new ReciboValidado(r.CfdiId, r.Uuid, r.Inicio, r.Fin, r.Timbrado, r.Claves, 0m, [], r.Extraordinaria))], folios);
        }
        // Each credit number is computed separately against each receipt, and the results are
        // added together.
        var grupos = avisos.GroupBy(a => a.NumeroCredito)
            .Select(g => (Numero: g.Key, Avisos: g.Select(a => new AvisoCalculo(a.Folio, a.Clasificacion, a.FechaAviso, a.TipoDescuento, a.Valor, a.FechaOtorgamiento)).ToList())).ToList();
        // Un recibo EXTRAORDINARIO lleva deducción de vivienda pero no entra al cálculo: se conserva en `Recibos` con esperado 0 y sin tramos.
        if (recibos.Where(r => !r.Extraordinaria).ToList().Count == 0) return null;
        var validados = new List<ReciboValidado>();
        var creditosConEsperado = new HashSet<string>();
        MotivoNoCalculable? noCalc = null;
        bool suspendido = false;
        foreach (var recibo in recibos)
        {
            if (recibo.Extraordinaria)
            {
                validados.Add(new ReciboValidado(recibo.CfdiId, recibo.Uuid, recibo.Inicio, recibo.Fin, recibo.Timbrado, recibo.Claves, 0m, [], true));
                continue;
            }
            var tramos = new List<TramoCalculo>();
            decimal esperadoRecibo = 0m;
            bool todoSuspendido = true;
            foreach (var (numero, avisosCredito) in grupos)
            {
                var r = CalculadoraAmortizacion.Calcular(avisosCredito, new ReciboCalculo(recibo.Inicio, recibo.Fin, recibo.DiasPagados, recibo.Sbc), valores);
                // Only the first non-computable reason is kept, and it outranks every comparison
                // status below.
                noCalc ??= r.NoCalculable;
                tramos.AddRange(r.Tramos);
                esperadoRecibo += r.Esperado;
                // A set, so a credit that amortizes in several receipts still adds the insurance
                // only once.
                if (r.Esperado > 0) creditosConEsperado.Add(numero);
                todoSuspendido &= r.TodoSuspendido;
            }
            // A single receipt that withholds while every credit reports full suspension marks the
            // whole row as suspended.
            if (recibo.Timbrado > 0 & todoSuspendido) suspendido = true;
            validados.Add(new ReciboValidado(recibo.CfdiId, recibo.Uuid, recibo.Inicio, recibo.Fin, recibo.Timbrado, recibo.Claves, esperadoRecibo, tramos, false));
        }
        // El seguro de daños se suma una vez por cada crédito que generó amortización en el bimestre.
        var seguro = seguroUnitario * creditosConEsperado.Count;
        // Example: receipts expect 980 and 1,020, and two credits with insurance 15 add 30, giving
        // 2,030.
        var esperado = validados.Sum(v => v.Esperado) + seguro;
        // Precedence: non-computable reason, then suspension, then expected with nothing withheld,
        // then comparison. With 1,000.00 withheld, 1,000.01 expected counts as Cuadra and 1,000.02
        // as Diferencia.
        var estatusOrd = noCalc switch
        {
            MotivoNoCalculable.SinAvisoPrevio => EstatusAmortizacion.SinAvisoPrevio,
            MotivoNoCalculable.SinValorUmi => EstatusAmortizacion.SinValorUmi,
            MotivoNoCalculable.RequiereOtorgamiento => EstatusAmortizacion.RequiereOtorgamiento,
            MotivoNoCalculable.SinSbc => EstatusAmortizacion.SinSbc,
            MotivoNoCalculable.AvisoIncompleto => EstatusAmortizacion.AvisoIncompleto,
            _ => suspendido ? EstatusAmortizacion.DescuentoSuspendido
                : esperado > 0 && timbrado == 0 ? EstatusAmortizacion.RetencionSinDescuento
                : Math.Abs(timbrado - esperado) <= Tolerancia ? EstatusAmortizacion.Cuadra
                : EstatusAmortizacion.Diferencia,
        };
        return new RenglonAmortizacion(r0.Nrp, r0.Nss, nombre, ejercicio, bimestre, timbrado,
            esperado, seguro, estatusOrd, validados, folios);
    }

    /// <summary>Recibo leído del XML con lo necesario para ubicarlo en un bimestre y calcular su amortización.</summary>
    private sealed record ReciboLeido(int CfdiId, string Uuid, DateTime Fecha, string Nrp, string Nss, string Nombre,
        DateOnly Inicio, DateOnly Fin, decimal DiasPagados, decimal? Sbc, decimal Timbrado, string Claves, bool Extraordinaria);
}
