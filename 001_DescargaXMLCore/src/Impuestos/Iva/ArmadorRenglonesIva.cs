/*
 * Turns one month of downloaded receipts and customs import documents into VAT rows, together with
 * analyses of credit notes on PPD invoices and a list of warnings. Armar is the only entry point:
 * it skips receipts where the company's RFC is neither issuer nor receiver, and builds one row per
 * receipt or one row per payment relation of a "P" receipt. Credit notes then go through
 * ResolverNota and, when they have payment records, NotaConRep. Customs documents come last, with
 * one row per VAT concept. The helpers share no state beyond the lists of notes and warnings that
 * Armar creates and passes down for them to append to.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Arma los renglones del IVA a partir de lo que el usuario necesita revisar: lo del <b>Listado
/// de XMLs (CFDI) descargados</b> más los pedimentos. Toma el CFDI entero, no su IVA suelto.
/// </summary>
internal static class ArmadorRenglonesIva
{
    /// <summary>
    /// Reason shown on a credit note left out because of the compensation setting while it still
    /// has no user decision.
    /// </summary>
    const string MotivoCompensacion = "Fuera por configuración (compensación)";
    /// <summary>
    /// Reason shown on a customs VAT concept whose number the user unchecked in that document's
    /// decision.
    /// </summary>
    const string MotivoDesmarcado = "Desmarcado en IVA Importación";

    /// <summary>
    /// Returns the rows, the analyzed PPD notes and the warnings, each in the order it was
    /// generated; none of the lists is null, though any may be empty.
    /// </summary>
    public static (List<RenglonIva> Renglones, List<NotaPpdAnalizada> Notas, List<AvisoIva> Avisos) Armar(
        DatosMesIva d)
    {
        var renglones = new List<RenglonIva>();
        var notas = new List<NotaPpdAnalizada>();
        var avisos = new List<AvisoIva>();
        // Counts undecided compensation notes so that a single summary warning is added at the end
        // instead of one per note.
        var compensacionesSinDecidir = 0;

        // Sorting by flow date and then by Id makes the row order repeatable when two receipts
        // share the same date.
        foreach (var c in d.Cfdis.OrderBy(c => c.FechaFlujo()).ThenBy(c => c.Id))
        {
            // Receipts where the company appears as neither issuer nor receiver produce no row and
            // no warning.
            if (Ajeno(d, c)) continue;

            // A "P" receipt gives no row of its own; each of its payment relations, ordered by Id,
            // becomes a separate row.
            if (c.TipoComprobante == "P")
            {
                renglones.AddRange(c.Relaciones
                    .Where(r => r.Origen == OrigenRelacion.Pago)
                    .OrderBy(r => r.Id)
                    .Select(r => RenglonPago(d, c, r, avisos)));
                continue;
            }

            var r = RenglonComprobante(d, c, avisos);
            if (c.TipoComprobante == "E")
            {
                // This uses the same test as the exclusion inside ResolverNota, so the summary
                // count matches the notes that were actually dropped.
                if (c.FormaPago == "17" && d.Config.NotasCompensacion == RespuestaNotasCompensacion.Excluir
                    && Decision(d, c) is null) compensacionesSinDecidir++;
                // Only "E" receipts pass through here, and the row built above may come back with
                // Incluir, MotivoExclusion or Fraccion changed.
                r = ResolverNota(d, c, r, notas, avisos);
            }
            renglones.Add(r);
        }

        // Customs documents are handled after every CFDI, so their rows always come at the end of
        // the list.
        foreach (var c in d.Pedimentos.OrderBy(c => c.Fecha).ThenBy(c => c.Id))
            renglones.AddRange(RenglonesPedimento(d, c, avisos));

        if (compensacionesSinDecidir > 0)
            avisos.Add(new AvisoIva(TipoAvisoIva.CompensacionSinDecidir,
                $"Falta decidir las notas de crédito por compensación ({compensacionesSinDecidir} en el mes); por ahora entran.", null));

        return (renglones, notas, avisos);
    }

    /// <summary>
    /// Returns null both when the receipt is null and when the user has not yet decided on it.
    /// </summary>
    static DecisionIvaCfdi? Decision(DatosMesIva d, CfdiDescargado? c)
        => c is not null && d.Decisiones.TryGetValue(c.Id, out var dec) ? dec : null;

    static bool Emitido(DatosMesIva d, CfdiDescargado c)
        => string.Equals(c.RfcEmisor, d.Rfc, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both RFC comparisons ignore case; a receipt counts as the company's own when it appears as
    /// either issuer or receiver.
    /// </summary>
    static bool Ajeno(DatosMesIva d, CfdiDescargado c)
        => !Emitido(d, c) && !string.Equals(c.RfcReceptor, d.Rfc, StringComparison.OrdinalIgnoreCase);

    static bool EsRelacionAnticipo(CfdiRelacion r)
        => r.Origen == OrigenRelacion.Relacionado && r.TipoRelacion == "07";

    static bool EsAplicacionAnticipo(CfdiDescargado nota)
        => nota.FormaPago == "30" || nota.Relaciones.Any(EsRelacionAnticipo);

    /// <summary>
    /// A receipt that is itself an advance takes precedence; an "E" note applying an advance is
    /// detected by form of payment "30" or by a relation of type "07".
    /// </summary>
    static string? EtiquetaAnticipo(CfdiDescargado c)
        => c.EsAnticipo ? "Anticipo" : (c.TipoComprobante == "E" && EsAplicacionAnticipo(c) ? "Aplicación de anticipo" : null);

    // Lo que no es objeto de IVA: el CFDI entero a peso, menos las bases que ya se clasificaron.
    // Menos de un peso se toma como cero.
    static decimal BaseNoObjeto(CfdiDescargado c, decimal basesClasificadas)
    {
        // The full receipt, less transferred taxes and plus withheld taxes, converted to pesos.
        // Example: total 1500, transferred 160, nothing withheld, classified bases 1000, giving
        // 340 not subject. A failed conversion counts as 0, so the result falls below 1.
        var noObjeto = ConversionMoneda.AMxn(c.Total - c.ImpuestosTrasladados.GetValueOrDefault()
                        + c.ImpuestosRetenidos.GetValueOrDefault(), c.Moneda, c.TipoCambio).GetValueOrDefault() - basesClasificadas;
        // Leftovers under one peso, including negative ones, are set to zero so rounding
        // differences don't show up as not-subject amounts.
        return noObjeto < 1 ? 0 : noObjeto;
    }

    static Sumas SumasDeComprobante(CfdiDescargado c)
    {
        var s = new Sumas();
        // Only comprobante-level taxes with code "002" are counted; withholdings add to Ret and
        // carry no base.
        foreach (var i in c.Impuestos.Where(i => i.Origen == OrigenImpuesto.Comprobante && i.Impuesto == "002"))
        {
            if (i.Tipo == TipoImpuesto.Retencion) { s.Ret += i.ImporteMxn; continue; }
            s.Traslado(ClasificacionIva.Clasificar(i), i.BaseMxn.GetValueOrDefault(), i.ImporteMxn);
        }
        return s;
    }

    /// <summary>
    /// Accumulates bases and VAT per rate class for a single row, from the receipt, from a payment
    /// complement or from the invoice.
    /// </summary>
    sealed class Sumas
    {
        public decimal B16, I16, B8, I8, BO, IO, B0, BE, Ret;

        public void Traslado(TasaIva t, decimal @base, decimal importe)
        {
            switch (t)
            {
                case TasaIva.Iva16: B16 += @base; I16 += importe; break;
                case TasaIva.Iva8: B8 += @base; I8 += importe; break;
                case TasaIva.OtraTasa: BO += @base; IO += importe; break;
                // Zero rate adds only to the base, and any class not handled above goes to the
                // exempt base.
                case TasaIva.Tasa0: B0 += @base; break;
                default: BE += @base; break;
            }
        }

        /// <summary>
        /// The total of all classified bases excludes Ret; BaseNoObjeto subtracts it from the
        /// receipt's total.
        /// </summary>
        public decimal Bases => B16 + B8 + BO + B0 + BE;
    }

    static RenglonIva RenglonComprobante(DatosMesIva d, CfdiDescargado c, List<AvisoIva> avisos)
    {
        var emitido = Emitido(d, c);
        var dec = Decision(d, c);

        var s = SumasDeComprobante(c);

        // La nota de crédito hereda la decisión de su factura: es la misma operación por el otro lado.
        var factura = c.TipoComprobante == "E" ? FacturaRelacionada(d, c) : null;
        // A credit note without a decision of its own takes the Destino and Porcentaje of its
        // invoice's decision, as set in the object below.
        var decFactura = Decision(d, factura);

        return new RenglonIva
        {
            CfdiId = c.Id, Uuid = c.Uuid, UuidFactura = factura?.Uuid,
            Lado = emitido ? LadoIva.Emitido : LadoIva.Recibido,
            Tipo = c.TipoComprobante,
            FechaFlujo = c.FechaFlujo(),
            Contraparte = emitido ? c.RfcReceptor : c.RfcEmisor,
            NombreContraparte = emitido ? c.NombreReceptor : c.NombreEmisor,
            FormaPago = c.FormaPago,
            Base16 = s.B16, Iva16 = s.I16, Base8 = s.B8, Iva8 = s.I8,
            BaseOtras = s.BO, IvaOtras = s.IO, Base0 = s.B0, BaseExenta = s.BE,
            BaseNoObjeto = emitido ? BaseNoObjeto(c, s.Bases) : 0,
            IvaRetenido = s.Ret,
            SinTipoCambio = !ImportesMxn.EsConvertible(c),
            Signo = c.TipoComprobante == "E" ? -1 : 1,
            Incluir = dec?.Incluir ?? true,
            Revisado = dec is not null,
            FueraDelFactor = dec?.FueraDelFactor ?? false,
            Nota = dec?.Nota,
            Destino = dec?.Destino ?? decFactura?.Destino ?? default(DestinoIva),
            Porcentaje = dec?.Destino is { } ? dec.Porcentaje : decFactura?.Porcentaje,
            Etiqueta = EtiquetaAnticipo(c),
        };
    }

    /// <summary>
    /// Looks at "Relacionado" relations of type "01" or "07" in Id order and returns the first
    /// whose UUID is found among the downloaded invoices, or null.
    /// </summary>
    static CfdiDescargado? FacturaRelacionada(DatosMesIva d, CfdiDescargado nota)
        => nota.Relaciones
            .Where(r => r.Origen == OrigenRelacion.Relacionado
                        && (r.TipoRelacion is "01" or "07"))
            .OrderBy(r => r.Id)
            .Select(r => d.Facturas.GetValueOrDefault(r.UuidRelacionado))
            .FirstOrDefault(f => f is not null);

    // Nota de crédito: la de compensación puede quedar fuera por configuración; sobre una factura
    // PPD con REP resta según lo pagado, y sin REP no resta.
    static RenglonIva ResolverNota(DatosMesIva d, CfdiDescargado nota, RenglonIva r,
        List<NotaPpdAnalizada> notas, List<AvisoIva> avisos)
    {
        var dec = Decision(d, nota);

        // A user decision on the note overrides the compensation setting, so a reviewed note keeps
        // following its own decision.
        if (nota.FormaPago == "17" && d.Config.NotasCompensacion == RespuestaNotasCompensacion.Excluir
            && dec is null)
            return r with { Incluir = false, MotivoExclusion = MotivoCompensacion };

        // Uses the invoice that RenglonComprobante already resolved, so both steps agree on which
        // invoice is meant.
        var factura = r.UuidFactura is null ? null : d.Facturas.GetValueOrDefault(r.UuidFactura);
        if (factura is null)
        {
            avisos.Add(new AvisoIva(TipoAvisoIva.NotaSinFactura,
                $"{nota.Uuid}: la nota no tiene factura relacionada descargada; resta en su mes.", nota.Uuid));
            return r;
        }
        // A note on any invoice that isn't PPD keeps its row unchanged and subtracts in full.
        if (factura.MetodoPago != "PPD") return r;

        var movimientos = MovimientosRep(d, factura);
        if (movimientos.Count == 0)
        {
            if (!EsAplicacionAnticipo(nota))
                avisos.Add(new AvisoIva(TipoAvisoIva.NotaSobrePpdSinRep,
                    $"{nota.Uuid}: nota sobre una factura PPD sin REP; no resta.", nota.Uuid));
            // Fraccion 0 keeps the row in the list while it subtracts nothing; notes that apply an
            // advance do this without a warning.
            return r with { Fraccion = 0 };
        }
        return NotaConRep(d, nota, factura, r, dec, movimientos, notas, avisos);
    }

    // Todos los REP de la empresa que ligan esta factura, en la fecha en que se aplicó cada pago.
    static List<(CfdiRelacion Rel, DateTime Fecha)> MovimientosRep(DatosMesIva d, CfdiDescargado factura)
        => d.Reps.SelectMany(p => p.Relaciones
                .Where(x => x.Origen == OrigenRelacion.Pago && x.UuidRelacionado == factura.Uuid)
                .Select(x => (Rel: x, Fecha: x.FechaPago ?? p.FechaPago ?? p.Fecha)))
            .OrderBy(m => m.Fecha).ToList();

    /// <summary>
    /// Gathers the invoice's earlier credit notes and its payments, passes them to
    /// AnalisisNotasPpd, and stores the chosen fraction in the row.
    /// </summary>
    static RenglonIva NotaConRep(DatosMesIva d, CfdiDescargado nota, CfdiDescargado factura, RenglonIva r,
        DecisionIvaCfdi? dec, List<(CfdiRelacion Rel, DateTime Fecha)> movimientos, List<NotaPpdAnalizada> notas, List<AvisoIva> avisos)
    {
        // Counts only earlier, non-cancelled notes that point to the same invoice; the current
        // note is left out by Id.
        var anteriores = d.NotasPosibles
            .Where(n => n.Id != nota.Id && n.Fecha < nota.Fecha && !n.EsCancelado
                        && n.Relaciones.Any(x => x.Origen == OrigenRelacion.Relacionado
                                                 && x.TipoRelacion is "01" or "07"
                                                 && x.UuidRelacionado == factura.Uuid))
            .Select(n => new MovimientoPpd(n.Fecha, n.Total)).ToList();

        // A payment relation without an amount counts as zero paid.
        var pagos = movimientos.Select(m => new MovimientoPpd(m.Fecha, m.Rel.ImportePagado.GetValueOrDefault())).ToList();
        // The last argument is the balance from the latest payment dated on or before the note;
        // this depends on the ascending order set in MovimientosRep, and it is null when no
        // payment came before the note.
        var analisis = AnalisisNotasPpd.Analizar(new EntradaNotaPpd(
            nota.Fecha,
            nota.Total,
            factura.Total,
            pagos,
            anteriores,
            movimientos.Where(m => m.Fecha <= nota.Fecha).Select(m => m.Rel.SaldoInsoluto).LastOrDefault()));

        // The user's chosen treatment takes precedence over the analysis suggestion; the flag
        // passed to NotaPpdAnalizada is true when the suggestion was used.
        var trat = dec?.TratamientoNotaPpd ?? analisis.Sugerencia;
        var fraccion = AnalisisNotasPpd.Fraccion(trat, analisis, nota.Total);

        r = r with { Fraccion = fraccion };
        // The amount recorded is the row's transferred VAT multiplied by the fraction; for
        // example, 160 at 0.5 gives 80.
        notas.Add(new NotaPpdAnalizada(r, factura.Uuid, factura.Total, movimientos.Count,
            analisis, trat, dec?.TratamientoNotaPpd is null,
            r.IvaTrasladado * fraccion));

        if (analisis.SaldoNoCuadra)
            avisos.Add(new AvisoIva(TipoAvisoIva.SaldoPpdNoCuadra,
                $"{factura.Uuid}: el saldo insoluto del último REP no cuadra con lo pagado.", factura.Uuid));
        return r;
    }

    /// <summary>
    /// Builds one row for a single payment relation, using either the complement's breakdown or a
    /// share of the invoice, and records warnings about missing or inconsistent data.
    /// </summary>
    static RenglonIva RenglonPago(DatosMesIva d, CfdiDescargado p, CfdiRelacion rel, List<AvisoIva> avisos)
    {
        d.Facturas.TryGetValue(rel.UuidRelacionado, out var factura);
        var decFactura = Decision(d, factura);
        var decPago = Decision(d, p);
        // The user's choice to use the proportional amount is stored per payment, invoice UUID and
        // installment number.
        var usaProp = d.DecisionesPago.GetValueOrDefault((p.Id, rel.UuidRelacionado, rel.NumParcialidad))?.UsarProporcional == true;

        // "No breakdown" means the relation has no DR taxes and its ObjetoImpDR is not one of the
        // codes "01" or "03".
        var sinDesglose = rel.ImpuestosDR.Count == 0 && rel.ObjetoImpDR is not ("01" or "03");
        // The share paid, for example 580 paid on a 1160 invoice, gives 0.5; it stays null when
        // the invoice is missing or its total is not above zero.
        var fraccion = factura is { Total: > 0 } ? rel.ImportePagado.GetValueOrDefault() / factura.Total : (decimal?)null;
        if (factura is null)
            avisos.Add(new AvisoIva(TipoAvisoIva.FacturaNoDescargada,
                $"{p.Uuid}: la factura relacionada no está descargada; no se validó el IVA del pago.", p.Uuid));

        // The invoice is used in place of the complement only when the fraction exists and either
        // the user asked for it or the complement has no breakdown.
        var tratarComoFactura = factura is not null && fraccion is not null && (usaProp || sinDesglose);
        var (delComplemento, sinTcComplemento) = SumasDelComplemento(p, rel);
        var (sumas, sinTc) = tratarComoFactura
            ? SumasDesdeFactura(p, rel, factura!, fraccion!.Value)
            : (delComplemento, sinTcComplemento);

        // The complement sums are always calculated, even when the invoice provides the figures,
        // so they can be compared with the proportional VAT.
        var complemento = delComplemento.I16 + delComplemento.I8 + delComplemento.IO;
        var proporcional = factura is null || fraccion is null ? null
            : IvaProporcional(p, rel, factura, fraccion.Value);
        // Example: invoice VAT 160 at fraction 0.5 gives 80, while the complement says 78.50; the
        // difference of 1.50 is above one peso, so the payment is flagged.
        bool noProp = !sinDesglose && proporcional is not null
                      && Math.Abs(proporcional.Value - complemento) > 1;

        if (sinDesglose && !tratarComoFactura)
            avisos.Add(new AvisoIva(TipoAvisoIva.Pago10SinDesglose,
                $"{p.Uuid}: el pago no trae desglose de IVA y la factura no está descargada; sale sin IVA.", p.Uuid));
        if (noProp)
            avisos.Add(new AvisoIva(TipoAvisoIva.PagoNoProporcional,
                $"{p.Uuid}: el IVA del pago no es proporcional al de la factura.", p.Uuid));

        bool equivalenciaInvalida = rel.EquivalenciaDR is <= 0;
        // One payment can hold several relations, so this warning is added only once for each
        // payment UUID.
        if (equivalenciaInvalida
            && !avisos.Any(a => a.Tipo == TipoAvisoIva.EquivalenciaInvalida && a.Uuid == p.Uuid))
            avisos.Add(new AvisoIva(TipoAvisoIva.EquivalenciaInvalida,
                $"{p.Uuid}: equivalencia inválida en el pago; no se sumó.", p.Uuid));

        return ConstruirRenglonPago(d, p, rel, factura, sumas, sinTc, proporcional, complemento, noProp, usaProp, decFactura, decPago)
            with { EquivalenciaInvalida = equivalenciaInvalida };
    }

    /// <summary>
    /// Not-subject base, inclusion, destination and review state come from the invoice's and the
    /// payment's decisions, so excluding either one excludes the row.
    /// </summary>
    static RenglonIva ConstruirRenglonPago(DatosMesIva d, CfdiDescargado p, CfdiRelacion rel, CfdiDescargado? factura,
        Sumas s, bool sinTc, decimal? proporcional, decimal complemento, bool noProp, bool usaProp, DecisionIvaCfdi? decFactura, DecisionIvaCfdi? decPago)
    {
        var emitido = Emitido(d, p);

        decimal baseNoObjeto = 0;
        if (emitido && factura is { Total: > 0 })
        {
            var bases = SumasDeComprobante(factura).Bases;
            // Applies the same paid share to the invoice's not-subject base; for example, 340 not
            // subject at 580 of 1160 paid gives 170.
            baseNoObjeto = BaseNoObjeto(factura, bases) * rel.ImportePagado.GetValueOrDefault() / factura.Total;
        }

        return new RenglonIva
        {
            CfdiId = p.Id, CfdiRelacionId = rel.Id, Uuid = p.Uuid, UuidFactura = rel.UuidRelacionado,
            Lado = emitido ? LadoIva.Emitido : LadoIva.Recibido,
            Tipo = "P",
            FechaFlujo = p.FechaFlujo(),
            Contraparte = emitido ? p.RfcReceptor : p.RfcEmisor,
            NombreContraparte = emitido ? p.NombreReceptor : p.NombreEmisor,
            FormaPago = rel.FormaPagoPago,
            Base16 = s.B16, Iva16 = s.I16, Base8 = s.B8, Iva8 = s.I8,
            BaseOtras = s.BO, IvaOtras = s.IO, Base0 = s.B0, BaseExenta = s.BE,
            BaseNoObjeto = baseNoObjeto, IvaRetenido = s.Ret,
            SinTipoCambio = sinTc,
            Incluir = (decPago?.Incluir ?? true) && (decFactura?.Incluir ?? true),
            Destino = decFactura?.Destino ?? default(DestinoIva),
            Porcentaje = decFactura?.Porcentaje,
            FueraDelFactor = decFactura?.FueraDelFactor == true || (decPago?.FueraDelFactor ?? false),
            Revisado = decFactura is not null || decPago is not null || d.DecisionesPago.ContainsKey((p.Id, rel.UuidRelacionado, rel.NumParcialidad)),
            Nota = decFactura?.Nota ?? decPago?.Nota,
            Etiqueta = factura is { EsAnticipo: true } ? "Anticipo" : null,
            IvaComplemento = complemento,
            IvaProporcional = proporcional,
            NoProporcional = noProp,
            UsaProporcional = usaProp,
        };
    }

    /// <summary>
    /// Adds up the DR taxes with code "002" from one payment relation and reports whether any
    /// amount was missing in pesos.
    /// </summary>
    static (Sumas S, bool SinTc) SumasDelComplemento(CfdiDescargado p, CfdiRelacion rel)
    {
        var s = new Sumas();
        bool sinTc = false;
        foreach (var i in rel.ImpuestosDR.Where(i => i.Impuesto == "002"))
        {
            // An amount with no peso value sets the exchange-rate flag and is counted as zero; a
            // missing base only counts as zero.
            if (i.ImporteMxn is null) sinTc = true;
            var importe = i.ImporteMxn ?? 0;
            if (i.Tipo == TipoImpuesto.Retencion) { s.Ret += importe; continue; }
            // Builds a temporary tax with just its factor and rate, so the classifier used for
            // receipts also works for complement taxes.
            var cif = new CfdiImpuesto { TipoFactor = i.TipoFactor, TasaOCuota = i.TasaOCuota };
            s.Traslado(ClasificacionIva.Clasificar(cif), i.BaseMxn ?? 0, importe);
        }
        return (s, sinTc);
    }

    // Cuando el complemento no sirve (sin desglose o con el proporcional elegido), el reparto se
    // deriva de la factura, con cada impuesto llevado a pesos por la fracción pagada.
    static (Sumas S, bool SinTc) SumasDesdeFactura(CfdiDescargado p, CfdiRelacion rel, CfdiDescargado factura,
        decimal fraccion)
    {
        var s = new Sumas();

        // A missing exchange rate is flagged in advance when neither the payment currency nor a
        // positive rate is known and the document is not in pesos.
        bool sinTc = MonedaPagoDesconocida(p, rel)
            && (rel.TipoCambioPago is null or <= 0)
            && rel.MonedaDocumento is not (null or "" or "MXN");

        // Scales an invoice amount by the paid fraction and converts it like the payment; a failed
        // conversion sets sinTc, and the caller then counts it as zero.
        decimal? Convertir(decimal v)
        {
            var r = LectorRelaciones.AMxn(v * fraccion, rel.EquivalenciaDR, MonedaPago(p, rel), rel.TipoCambioPago);
            if (r is null) sinTc = true;
            return r;
        }

        foreach (var i in factura.Impuestos.Where(i => i.Origen == OrigenImpuesto.Comprobante && i.Impuesto == "002"))
        {
            // Uses the invoice's original-currency amount rather than its peso amount, since the
            // conversion goes through the payment's equivalence and rate.
            var importe = Convertir(i.Importe).GetValueOrDefault();
            if (i.Tipo == TipoImpuesto.Retencion) { s.Ret += importe; continue; }
            s.Traslado(ClasificacionIva.Clasificar(i), Convertir(i.Base.GetValueOrDefault()).GetValueOrDefault(), importe);
        }

        return (s, sinTc);
    }

    static bool MonedaPagoDesconocida(CfdiDescargado p, CfdiRelacion rel)
        => p.PagoMoneda is null or "" or "Varias";

    /// <summary>
    /// An unknown payment currency together with a positive rate gives the literal "EXT"; in every
    /// other case the payment's own currency is returned as it is.
    /// </summary>
    static string MonedaPago(CfdiDescargado p, CfdiRelacion rel)
        => MonedaPagoDesconocida(p, rel)
            ? rel.TipoCambioPago is > 0 ? "EXT" : p.PagoMoneda
            : p.PagoMoneda;

    /// <summary>
    /// Total transferred VAT of the invoice, times the fraction, converted the same way as
    /// SumasDesdeFactura; returns null when the conversion fails.
    /// </summary>
    static decimal? IvaProporcional(CfdiDescargado p, CfdiRelacion rel, CfdiDescargado factura, decimal fraccion)
        => LectorRelaciones.AMxn(factura.Impuestos
                    .Where(i => i.Origen == OrigenImpuesto.Comprobante && i.Impuesto == "002"
                                && i.Tipo == TipoImpuesto.Traslado)
                    .Sum(i => i.Importe) * fraccion,
                rel.EquivalenciaDR, MonedaPago(p, rel), rel.TipoCambioPago);

    // Un renglón por concepto de IVA del pedimento, en el mes en que se aplica.
    static IEnumerable<RenglonIva> RenglonesPedimento(DatosMesIva d, CfdiDescargado c, List<AvisoIva> avisos)
    {
        // A customs document without a decision has no excluded concepts, and it counts as not
        // reviewed.
        var dec = d.DecisionesPedimento.GetValueOrDefault(c.Id);
        var excluidos = dec?.Excluidos() ?? new HashSet<int>();
        var (anio, mes) = ServicioDeterminacionIva.MesAplicacion(c, dec);
        var movido = anio != c.Fecha.Year || mes != c.Fecha.Month;
        // A document moved to another month is dated on the last day of that month at 23:59:50, so
        // it sorts at the end of that month, and FechaCfdi keeps the real date.
        var fecha = movido ? new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes), 23, 59, 50) : c.Fecha;
        // Any currency other than pesos sets the exchange-rate flag on every row from this
        // document.
        var sinTc = c.Moneda is not (null or "" or "MXN");

        foreach (var concepto in c.ConceptosPedimento.OrderBy(x => x.NumConcepto))
        {
            // Because the method is an iterator, this warning is added only when the rows are
            // enumerated; Armar does that right away through AddRange.
            if (concepto.Importe is not { } iva)
            {
                avisos.Add(new AvisoIva(TipoAvisoIva.PedimentoSinImporte,
                    $"{c.Uuid}: un concepto de IVA del pedimento {concepto.Pedimento} no trae importe; no se sumó.", c.Uuid));
                continue;
            }

            var incluir = !excluidos.Contains(concepto.NumConcepto);
            // The base is derived backwards from the VAT at 16 percent and rounded to cents away
            // from zero; for example, 100.01 of VAT gives 625.0625, which becomes 625.06.
            yield return new RenglonIva
            {
                CfdiId = c.Id, Uuid = c.Uuid,
                Lado = LadoIva.Recibido,
                Tipo = "I",
                FechaFlujo = fecha,
                Contraparte = c.RfcEmisor,
                NombreContraparte = c.NombreEmisor,
                FormaPago = c.FormaPago,
                Base16 = Math.Round(iva / 0.16m, 2, MidpointRounding.AwayFromZero),
                Iva16 = iva,
                SinTipoCambio = sinTc,
                Incluir = incluir,
                MotivoExclusion = incluir ? null : MotivoDesmarcado,
                Destino = dec?.Destino ?? default(DestinoIva),
                Porcentaje = dec?.Destino is not null ? dec.Porcentaje : null,
                Revisado = dec is not null,
                Etiqueta = concepto.Clase == ClaseConceptoPedimento.IvaPrev ? "IVA PREV importación" : "IVA importación",
                Origen = OrigenRenglonIva.Importacion,
                NumConcepto = concepto.NumConcepto,
                Pedimento = concepto.Pedimento,
                FechaCfdi = movido ? c.Fecha : null,
            };
        }
    }
}
