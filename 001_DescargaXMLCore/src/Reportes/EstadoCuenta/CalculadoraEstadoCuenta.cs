using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes.EstadoCuenta;

/// <summary>
/// Calcula el estado de cuenta a partir de los CFDI ya cargados. Función pura: no toca
/// base de datos, red ni archivos.
/// </summary>
public static class CalculadoraEstadoCuenta
{
    private const string ObservacionNotaFueraDelSistema =
        "nota ligada a facturas fuera del sistema";

    /// <param name="cfdis">Los CFDI descargados, de TODAS las empresas registradas. El
    /// filtrado por empresa de este reporte se hace adentro.</param>
    public static ResultadoEstadoCuenta Calcular(IReadOnlyList<CfdiDescargado> cfdis,
                                                 ParametrosEstadoCuenta p)
    {
        // An empty EmpresaIds list means every company.
        bool EsDeLaEmpresa(CfdiDescargado c) =>
            p.EmpresaIds.Count == 0 || p.EmpresaIds.Contains(c.EmpresaId);

        // La empresa es la emisora (por cobrar) o la receptora (por pagar).
        bool Propio(CfdiDescargado c) => p.Lado == LadoEstadoCuenta.Clientes
            ? Igual(c.RfcEmisor, c.Empresa?.Rfc)
            : Igual(c.RfcReceptor, c.Empresa?.Rfc);

        // The time is dropped so that anything dated on the cut-off day counts.
        DateTime corte = p.FechaCorte.Date;

        var sinFactura = new List<DocumentoSinFactura>();

        // ---------------- 1. Facturas elegibles ----------------
        // Una factura fechada después del corte no existe todavía para este estado:
        // ni sale, ni sus pagos o notas se aplican a ella.
        var indice = new Dictionary<(int EmpresaId, string Uuid), EstadoFacturaInterno>();
        foreach (CfdiDescargado c in cfdis)
        {
            // Cancelled invoices, other companies' invoices and the other side's invoices stay out
            // of the index. They are still in todasLasFacturasI, so relations pointing to them are
            // ignored instead of listed as documents without an invoice.
            if (c.TipoComprobante != "I" || c.EsCancelado || !EsDeLaEmpresa(c) || !Propio(c))
                continue;
            if (c.Fecha.Date > corte)
                continue;

            // The indexer assignment means a repeated (EmpresaId, Uuid) keeps the last CFDI
            // instead of throwing.
            indice[Clave(c.EmpresaId, c.Uuid)] = CrearEstadoFactura(c);
        }

        // Todas las facturas conocidas, sin importar empresa, estado ni fecha.
        HashSet<(int EmpresaId, string Uuid)> todasLasFacturasI = cfdis
            .Where(c => c.TipoComprobante == "I")
            .Select(c => Clave(c.EmpresaId, c.Uuid))
            .ToHashSet();

        // ---------------- 2. Pagos ----------------
        foreach (CfdiDescargado pago in cfdis)
        {
            // The payment document's own date is not checked here; each relation is filtered by
            // its own FechaPago in AplicarPagos.
            if (pago.TipoComprobante != "P" || pago.EsCancelado ||
                !EsDeLaEmpresa(pago) || !Propio(pago))
                continue;

            AplicarPagos(pago, p.Lado, corte, indice, todasLasFacturasI, sinFactura);
        }

        // ---------------- 3. Notas de crédito ----------------
        foreach (CfdiDescargado nota in cfdis)
        {
            if (nota.TipoComprobante != "E" || nota.EsCancelado ||
                !EsDeLaEmpresa(nota) || !Propio(nota))
                continue;
            if (nota.Fecha.Date > corte)
                continue;

            AplicarNotas(nota, p, indice, todasLasFacturasI, sinFactura);
        }

        // ---------------- Resultado ----------------
        return ConstruirResultado(indice, sinFactura, p, corte);
    }

    // ------------------------------------------------------------------
    // Facturas
    // ------------------------------------------------------------------

    private static EstadoFacturaInterno CrearEstadoFactura(CfdiDescargado c)
    {
        bool pagadaDeOrigen = EsPagadaDeOrigen(c);
        return new EstadoFacturaInterno
        {
            Cfdi = c,
            PagadaDeOrigen = pagadaDeOrigen,
            Saldo = pagadaDeOrigen ? 0 : c.Total,
        };
    }

    /// <summary>
    /// Una factura está pagada de origen cuando su método de pago es PUE o vacío y su
    /// forma de pago NO es "99 - Por definir".
    /// </summary>
    internal static bool EsPagadaDeOrigen(CfdiDescargado c)
    {
        string metodo = (c.MetodoPago ?? "").Trim().ToUpperInvariant();
        string forma = (c.FormaPago ?? "").Trim();
        // PPD, or any method other than PUE or blank, means the invoice is not paid at origin. So
        // does forma "99" even with PUE.
        return (metodo.Length == 0 || metodo == "PUE") && forma != "99";
    }

    private static (int EmpresaId, string Uuid) Clave(int empresaId, string uuid) =>
        (empresaId, Normalizar(uuid));

    internal static string Normalizar(string? s) => (s ?? "").Trim().ToUpperInvariant();

    internal static bool Igual(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank currency is assumed to be MXN.
    /// </summary>
    internal static string MonedaODefault(string? moneda) =>
        string.IsNullOrWhiteSpace(moneda) ? "MXN" : Normalizar(moneda);

    /// <summary>
    /// Blank parts are skipped. For example, "A" and "123" give "A-123", a folio alone gives "123",
    /// and neither gives "".
    /// </summary>
    internal static string SerieFolioDe(CfdiDescargado c) =>
        string.Join("-", new[] { c.Serie, c.Folio }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>RFC y nombre de la otra parte de un CFDI según el lado del estado de cuenta.</summary>
    internal static string ObtenerContraparte(CfdiDescargado c, LadoEstadoCuenta lado) =>
        Normalizar(lado == LadoEstadoCuenta.Clientes ? c.RfcReceptor : c.RfcEmisor);

    internal static string ObtenerNombreContraparte(CfdiDescargado c, LadoEstadoCuenta lado) =>
        (lado == LadoEstadoCuenta.Clientes ? c.NombreReceptor : c.NombreEmisor) ?? "";

    // ------------------------------------------------------------------
    // Pagos
    // ------------------------------------------------------------------

    private static void AplicarPagos(
        CfdiDescargado pago,
        LadoEstadoCuenta lado,
        DateTime corte,
        Dictionary<(int EmpresaId, string Uuid), EstadoFacturaInterno> indice,
        HashSet<(int EmpresaId, string Uuid)> todasLasFacturasI,
        List<DocumentoSinFactura> sinFactura)
    {
        foreach (CfdiRelacion r in pago.Relaciones)
        {
            // Solo los documentos relacionados del complemento de pago (DoctoRelacionado).
            if (r.Origen != OrigenRelacion.Pago)
                continue;

            // Un pago posterior al corte todavía no existe para este estado.
            DateTime fechaPago = (r.FechaPago ?? pago.Fecha).Date;
            if (fechaPago > corte)
                continue;

            (int EmpresaId, string Uuid) clave = Clave(pago.EmpresaId, r.UuidRelacionado);

            // The key uses the payment's EmpresaId, so a payment only matches invoices of its own
            // company.
            if (!indice.TryGetValue(clave, out EstadoFacturaInterno? factura))
            {
                // La factura no está en el índice. Si su Uuid es de alguna factura
                // conocida, la relación se ignora; si no, el pago se lista aparte.
                if (todasLasFacturasI.Contains(clave))
                    continue;

                // The amount listed is ImportePagado as declared, without the SaldoAnterior minus
                // SaldoInsoluto fallback, so it may be null.
                sinFactura.Add(new DocumentoSinFactura(
                    ObtenerContraparte(pago, lado),
                    Normalizar(r.UuidRelacionado),
                    fechaPago,
                    "Pago",
                    SerieFolioDe(pago),
                    pago.Uuid,
                    r.ImportePagado,
                    MonedaODefault(r.MonedaDocumento)));
                continue;
            }

            // Factura pagada de origen: el pago no se aplica.
            if (factura.PagadaDeOrigen)
                continue;

            decimal? importe = r.ImportePagado;
            // When no amount is declared, it is derived from the balances. For example,
            // SaldoAnterior 500 and SaldoInsoluto 200 give 300.
            if (importe is null && r.SaldoAnterior is { } sa && r.SaldoInsoluto is { } si)
                importe = sa - si;

            if (importe is null)
            {
                // Sin importe la relación no se puede aplicar a ningún lado.
                factura.Movimientos.Add(new MovimientoEstadoCuenta(
                    fechaPago, "Pago", SerieFolioDe(pago), pago.Uuid,
                    r.NumParcialidad, r.FormaPagoPago, 0, false,
                    "sin importe", pago.Id, r.SaldoAnterior, r.SaldoInsoluto, null));
                continue;
            }

            // Comparación de moneda tal como la declara el XML, sin conversión.
            string monedaFactura = MonedaODefault(factura.Cfdi.Moneda);
            // A blank document currency is treated as the invoice currency, so the payment is
            // applied.
            string? monedaPago = string.IsNullOrWhiteSpace(r.MonedaDocumento)
                ? null : Normalizar(r.MonedaDocumento);
            bool monedaDistinta = monedaPago is not null && monedaPago != monedaFactura;

            decimal importePago = importe.Value;
            // A payment in a different currency is recorded but leaves Saldo and SaldoInsolutoSat
            // untouched.
            bool aplicado = !monedaDistinta;

            factura.Movimientos.Add(new MovimientoEstadoCuenta(
                fechaPago, "Pago", SerieFolioDe(pago), pago.Uuid,
                r.NumParcialidad, r.FormaPagoPago, importePago, aplicado,
                monedaDistinta ? "moneda distinta" : null,
                pago.Id, r.SaldoAnterior, r.SaldoInsoluto, monedaPago ?? monedaFactura));

            if (!aplicado)
                continue;

            factura.Saldo -= importePago;
            // Only applied payments can set the SAT unpaid balance.
            ActualizarSaldoInsolutoSat(factura, r, fechaPago);
        }
    }

    /// <summary>Se queda con el SaldoInsoluto del REP más reciente (fecha de pago y
    /// parcialidad).</summary>
    private static void ActualizarSaldoInsolutoSat(
        EstadoFacturaInterno factura, CfdiRelacion r, DateTime fecha)
    {
        int parcialidad = r.NumParcialidad ?? 0;
        // A later date wins. On the same date, an equal or higher instalment number wins, so among
        // ties the last relation processed overrides. A missing NumParcialidad counts as 0.
        bool gana = factura.SaldoInsolutoFecha is null
            || fecha > factura.SaldoInsolutoFecha.Value
            || (fecha == factura.SaldoInsolutoFecha && parcialidad >= factura.SaldoInsolutoParcialidad);

        if (!gana)
            return;

        factura.SaldoInsolutoFecha = fecha;
        factura.SaldoInsolutoParcialidad = parcialidad;
        factura.SaldoInsolutoSat = r.SaldoInsoluto;
    }

    // ------------------------------------------------------------------
    // Notas de crédito
    // ------------------------------------------------------------------

    private static void AplicarNotas(
        CfdiDescargado nota,
        ParametrosEstadoCuenta p,
        Dictionary<(int EmpresaId, string Uuid), EstadoFacturaInterno> indice,
        HashSet<(int EmpresaId, string Uuid)> todasLasFacturasI,
        List<DocumentoSinFactura> sinFactura)
    {
        // Solo relaciones del propio CFDI (CfdiRelacionado), y dentro de esas solo los
        // tipos que restan a la factura.
        List<CfdiRelacion> relaciones = nota.Relaciones
            .Where(r => r.Origen == OrigenRelacion.Relacionado && EsTipoQueResta(r.TipoRelacion))
            .ToList();

        if (relaciones.Count == 0)
            return;

        var conFactura = new List<(CfdiRelacion Relacion, EstadoFacturaInterno Factura)>();
        var sinIndice = new List<CfdiRelacion>();

        foreach (CfdiRelacion r in relaciones)
        {
            (int EmpresaId, string Uuid) clave = Clave(nota.EmpresaId, r.UuidRelacionado);
            if (indice.TryGetValue(clave, out EstadoFacturaInterno? factura))
            {
                conFactura.Add((r, factura));
                continue;
            }

            // Igual que en los pagos: si la factura no está en el índice pero su
            // Uuid es de alguna factura conocida, la relación se ignora.
            if (!todasLasFacturasI.Contains(clave))
                sinIndice.Add(r);
        }

        // A single relation to an unknown invoice makes the whole note unapplied on every linked
        // invoice, not only on that relation.
        if (sinIndice.Count > 0)
        {
            // La nota que liga al menos una factura no indexada se lista aparte; en las
            // facturas que sí están en el sistema se muestra sin aplicar.
            foreach (var (relacion, factura) in conFactura)
                AplicarNotaFueraDelSistema(nota, factura, relacion.TipoRelacion);

            foreach (CfdiRelacion r in sinIndice)
                sinFactura.Add(new DocumentoSinFactura(
                    ObtenerContraparte(nota, p.Lado),
                    Normalizar(r.UuidRelacionado),
                    nota.Fecha.Date,
                    "Nota de crédito " + r.TipoRelacion,
                    SerieFolioDe(nota),
                    nota.Uuid,
                    null,
                    MonedaODefault(nota.Moneda)));
            return;
        }

        // Reached when every relation pointed to an invoice that is known but not indexed.
        if (conFactura.Count == 0)
            return;

        // Todas las facturas ligadas están en el sistema: el importe de la nota se
        // reparte (proporcional cuando hay varias) y lo que toque a cada factura
        // se suma a sus notas aplicadas y se descuenta del saldo.
        List<decimal> partes = RepartirProporcional(
            nota.Total, conFactura.Select(x => x.Factura.Cfdi.Total).ToList());

        for (int i = 0; i < conFactura.Count; i++)
        {
            AplicarParteDeNota(nota, p.ConsiderarNotas,
                conFactura[i].Factura, conFactura[i].Relacion.TipoRelacion,
                partes[i], i, conFactura.Count);
        }
    }

    private static void AplicarNotaFueraDelSistema(
        CfdiDescargado nota, EstadoFacturaInterno factura, string tipoRelacion)
    {
        string monedaNota = MonedaODefault(nota.Moneda);
        string monedaFactura = MonedaODefault(factura.Cfdi.Moneda);
        // The full note total is shown on each linked invoice, not a proportional part, and it is
        // never applied.
        decimal? importe = ConvertirEntreMonedas(nota.Total,
            monedaNota, nota.TipoCambio, monedaFactura, factura.Cfdi.TipoCambio);

        factura.Movimientos.Add(new MovimientoEstadoCuenta(
            nota.Fecha.Date,
            "Nota de crédito " + tipoRelacion,
            SerieFolioDe(nota),
            nota.Uuid,
            null,
            null,
            importe ?? nota.Total,
            false,
            ObservacionNotaFueraDelSistema,
            nota.Id,
            null,
            null,
            importe is null ? monedaNota : monedaFactura));
    }

    /// <summary>
    /// Only these relation types reduce the invoice; other types are skipped entirely.
    /// </summary>
    private static bool EsTipoQueResta(string? tipoRelacion) =>
        tipoRelacion is "01" or "03" or "07";

    /// <summary>
    /// Reparte el total de la nota entre las facturas en proporción al total de cada una:
    /// con una sola factura le toca el total completo; con varias la última absorbe
    /// cualquier resto de redondeo.
    /// </summary>
    private static List<decimal> RepartirProporcional(decimal totalNota, List<decimal> totalesFacturas)
    {
        // A single invoice gets the whole note even when its total is zero.
        if (totalesFacturas.Count == 1)
            return new List<decimal> { totalNota };

        decimal sumaTotales = totalesFacturas.Sum();
        var partes = new List<decimal>();
        decimal acumulado = 0;

        for (int i = 0; i < totalesFacturas.Count - 1; i++)
        {
            // When every invoice total is zero, all but the last get 0 and the last absorbs the
            // whole note.
            decimal parte = sumaTotales == 0
                ? 0
                : Math.Round(totalNota * totalesFacturas[i] / sumaTotales,
                             2, MidpointRounding.AwayFromZero);
            partes.Add(parte);
            acumulado += parte;
        }

        // The last invoice gets the remainder, so the parts always add up exactly to totalNota.
        // For example, a 100 note over invoices of 1000 and 2000 gives 33.33 and 66.67.
        partes.Add(totalNota - acumulado);
        return partes;
    }

    private static void AplicarParteDeNota(
        CfdiDescargado nota, bool considerarNotas,
        EstadoFacturaInterno factura, string tipoRelacion,
        decimal parte, int indice, int total)
    {
        string monedaNota = MonedaODefault(nota.Moneda);
        string monedaFactura = MonedaODefault(factura.Cfdi.Moneda);
        decimal? importe = ConvertirEntreMonedas(parte,
            monedaNota, nota.TipoCambio, monedaFactura, factura.Cfdi.TipoCambio);

        string? observacion = total > 1 ? $"proporcional {indice + 1} de {total}" : null;

        decimal importeAplicado;
        bool aplicado;

        // Checked before the conversion result, so a paid-at-origin invoice is never touched even
        // when a rate is missing.
        if (factura.PagadaDeOrigen)
        {
            // La nota se muestra como auxiliar, no afecta saldo ni notas.
            importeAplicado = importe ?? parte;
            aplicado = false;
            observacion = "factura pagada de origen";
        }
        else if (importe is null)
        {
            // The unconverted part is shown in the note currency.
            importeAplicado = parte;
            aplicado = false;
            observacion = "sin tipo de cambio";
        }
        else if (!considerarNotas)
        {
            // La nota se muestra pero sin aplicar: no baja el saldo ni suma a Notas.
            importeAplicado = importe.Value;
            aplicado = false;
            observacion = "no considerada";
        }
        else
        {
            importeAplicado = importe.Value;
            aplicado = true;
            factura.Saldo -= importeAplicado;
            factura.Notas += importeAplicado;
        }

        factura.Movimientos.Add(new MovimientoEstadoCuenta(
            nota.Fecha.Date,
            "Nota de crédito " + tipoRelacion,
            SerieFolioDe(nota),
            nota.Uuid,
            null,
            null,
            importeAplicado,
            aplicado,
            observacion,
            nota.Id,
            null,
            null,
            importe is null ? monedaNota : monedaFactura));
    }

    /// <summary>
    /// Convierte un importe entre monedas pasando por MXN con el tipo de cambio que
    /// declara el XML de cada parte. Con la misma moneda en ambos lados regresa el
    /// importe tal cual. Regresa null cuando falta un tipo de cambio utilizable.
    /// </summary>
    private static decimal? ConvertirEntreMonedas(
        decimal importe, string monedaOrigen, decimal? tcOrigen,
        string monedaDestino, decimal? tcDestino)
    {
        // Callers pass codes from MonedaODefault, so a blank currency compares equal to MXN.
        if (monedaOrigen == monedaDestino)
            return importe;

        decimal? enMxn = ConversionMoneda.AMxn(importe, monedaOrigen, tcOrigen);
        if (enMxn is null)
            return null;

        if (monedaDestino == "MXN")
            return enMxn;

        // The MXN amount is divided by the destination rate and rounded to 2 decimals. For
        // example, 1850 MXN with rate 18.5 gives 100.00.
        if (tcDestino is null || tcDestino.Value <= 0)
            return null;

        return Math.Round(enMxn.Value / tcDestino.Value, 2, MidpointRounding.AwayFromZero);
    }

    // ------------------------------------------------------------------
    // Totales y resultado
    // ------------------------------------------------------------------

    private static ResultadoEstadoCuenta ConstruirResultado(
        Dictionary<(int EmpresaId, string Uuid), EstadoFacturaInterno> indice,
        List<DocumentoSinFactura> sinFactura,
        ParametrosEstadoCuenta p,
        DateTime corte)
    {
        var facturas = new List<FacturaEstadoCuenta>();

        foreach (EstadoFacturaInterno factura in indice.Values)
        {
            CfdiDescargado c = factura.Cfdi;
            string rfc = ObtenerContraparte(c, p.Lado);

            // The counterparty filter runs only here, after all payments and notes have been
            // applied.
            if (!p.Contrapartes.Coincide(rfc))
                continue;

            // Derived rather than summed, so it covers every payment that lowered Saldo. For
            // example, Total 1000, Notas 100 and Saldo 300 give Pagado 600. A paid-at-origin
            // invoice starts with Saldo 0 and never gets Notas, so Pagado equals its Total.
            decimal pagado = c.Total - factura.Notas - factura.Saldo;

            facturas.Add(new FacturaEstadoCuenta(
                c.EmpresaId,
                (c.Empresa?.Rfc ?? "").Trim(),
                rfc,
                ObtenerNombreContraparte(c, p.Lado),
                c.Fecha,
                SerieFolioDe(c),
                c.Uuid,
                c.MetodoPago,
                c.FormaPago,
                MonedaODefault(c.Moneda),
                c.Total,
                pagado,
                factura.Notas,
                factura.Saldo,
                EstadoTexto(factura.PagadaDeOrigen, factura.Saldo, c.Total),
                (corte - c.Fecha.Date).Days,
                factura.SaldoInsolutoSat,
                factura.Movimientos.OrderBy(m => m.Fecha).ToList(),
                c.Serie,
                c.Folio,
                c.TipoCambio,
                c.Id));
        }

        // The summary is built from all filtered invoices, before the zero-balance ones are
        // dropped from the detail. Its totals therefore include zero-balance invoices.
        List<RenglonResumenEstadoCuenta> renglones = ConstruirResumen(facturas, p.SoloConSaldo);

        IEnumerable<FacturaEstadoCuenta> mostradas = p.SoloConSaldo
            ? facturas.Where(f => f.Saldo != 0)
            : facturas;

        return new ResultadoEstadoCuenta(
            renglones,
            mostradas
                .OrderBy(f => f.RfcContraparte, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.Fecha)
                .ThenBy(f => f.Uuid, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            // Solo los documentos de las contrapartes elegidas.
            sinFactura
                .Where(s => p.Contrapartes.Coincide(s.RfcContraparte))
                .OrderBy(s => s.RfcContraparte, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Fecha)
                .ToList());
    }

    private static string EstadoTexto(bool pagadaDeOrigen, decimal saldo, decimal total)
    {
        // Checked before the sign, so a zero balance is always "Pagada". A balance equal to the
        // total means nothing was paid or credited.
        if (pagadaDeOrigen || saldo == 0)
            return "Pagada";
        if (saldo < 0)
            return "Saldo a favor";
        if (saldo == total)
            return "Pendiente";
        return "Parcial";
    }

    private static List<RenglonResumenEstadoCuenta> ConstruirResumen(
        List<FacturaEstadoCuenta> facturas, bool soloConSaldo)
    {
        var renglones = new List<RenglonResumenEstadoCuenta>();

        foreach (var grp in facturas.GroupBy(f => (f.RfcContraparte, f.Moneda)))
        {
            var lineas = grp.ToList();

            decimal total = 0, pagado = 0, notas = 0, saldo = 0;
            decimal sinVenc = 0, v30 = 0, v60 = 0, v90 = 0;

            foreach (FacturaEstadoCuenta f in lineas)
            {
                total += f.Total;
                pagado += f.Pagado;
                notas += f.Notas;
                saldo += f.Saldo;

                // Zero and negative balances count in the totals but never in the aging buckets.
                if (f.Saldo <= 0)
                    continue;

                // Aging buckets: up to 30 days, 31 to 60, 61 to 90, and over 90. For example, an
                // invoice dated the 1st with a cut-off on the 31st is 30 days old and counts as
                // not yet due.
                if (f.Dias <= 30)
                    sinVenc += f.Saldo;
                else if (f.Dias <= 60)
                    v30 += f.Saldo;
                else if (f.Dias <= 90)
                    v60 += f.Saldo;
                else
                    v90 += f.Saldo;
            }

            // This tests the net balance of the group. Invoices with positive and negative
            // balances that cancel out remove the whole row.
            if (soloConSaldo && saldo == 0)
                continue;

            // The name shown comes from the most recent invoice of the group.
            string nombre = lineas
                .OrderByDescending(f => f.Fecha)
                .First()
                .NombreContraparte;

            renglones.Add(new RenglonResumenEstadoCuenta(
                grp.Key.RfcContraparte,
                nombre,
                grp.Key.Moneda,
                lineas.Count,
                total, pagado, notas, saldo,
                sinVenc, v30, v60, v90));
        }

        return renglones
            .OrderBy(r => r.RfcContraparte, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Moneda, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private sealed class EstadoFacturaInterno
    {
        public required CfdiDescargado Cfdi;
        public bool PagadaDeOrigen;
        /// <summary>
        /// Starts at Total, or at 0 for paid-at-origin invoices. Applied payments and notes
        /// subtract from it and it may go negative.
        /// </summary>
        public decimal Saldo;
        /// <summary>
        /// Holds only applied notes, in the invoice currency.
        /// </summary>
        public decimal Notas;
        public decimal? SaldoInsolutoSat;
        public DateTime? SaldoInsolutoFecha;
        public int SaldoInsolutoParcialidad;
        public readonly List<MovimientoEstadoCuenta> Movimientos = new();
    }
}
