using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Arma las pólizas que nacen de CFDIs que llegaron (tipo I y tipo E):
/// provisión, provisión+pago y pago directo, según elija el contador.
/// Un CFDI de pedimento sale como pago directo con su cuenta de IVA de
/// importación.
/// </summary>
public static class ArmadorRecibidos
{
    // ---------------------------------------------------------------------
    // Motivos y datos pendientes
    // ---------------------------------------------------------------------

    public const string MotivoEligaBanco = "elige el banco";

    /// <summary>
    /// The reason text sends the user to register the supplier first; ImpuestosDelPago returns it
    /// when the context has no supplier code.
    /// </summary>
    public const string MotivoSinProveedor =
        "registra al proveedor en el padrón (paso 2) antes de importar";

    public const string MotivoNoCuadra =
        "la póliza no cuadra: el desglose del CFDI no suma su total (¿hay descuento sin conceptos cargados?)";

    public const string MotivoNotaConPago =
        "la nota de crédito recibida solo se arma como provisión; su pago se registra aparte";

    /// <summary>
    /// Returned by ValidarPeticion when a credit note arrives with no precedent origin, because
    /// AplicarNota needs the precedent to choose between negative amounts and swapped sides.
    /// </summary>
    public const string MotivoFormaNota =
        "la nota de crédito no tiene precedente del RFC: no se sabe si sus importes van negativos o con los lados invertidos";

    /// <summary>
    /// Only ArmarPagoAparte needs this, since the separate payment entry takes TipoPolizaPago
    /// rather than the request's TipoPoliza.
    /// </summary>
    public const string MotivoTipoPagoFalta =
        "indica el tipo de la póliza de pago (TipoPolizaPago en la petición)";

    public const string DatoCuentaIvaImportacion = "cuenta de IVA de importación";

    /// <summary>
    /// ArmarPedimento uses this reason and the DatoCuentaIvaImportacion label when the request
    /// gives no import IVA account.
    /// </summary>
    public const string MotivoPedimento =
        "CFDI de pedimento: el contador decide si lo toma con su cuenta de IVA de importación o lo captura a mano desde el pedimento";

    public const string DatoImporteIvaPedimento = "importe del IVA del pedimento";

    // ---------------------------------------------------------------------
    // Textos fijos del historial
    // ---------------------------------------------------------------------

    public const string ConceptoProvision = "PROVISIÓN DE COMPRA O GASTO";
    /// <summary>
    /// Used as the default concept prefix for every payment entry, both direct and separate, and
    /// for customs-entry CFDIs, joined to the short issuer name.
    /// </summary>
    public const string PrefijoPago = "PAGO";

    /// <summary>
    /// Largo máximo del nombre de un impuesto local.
    /// </summary>
    private const int LongitudNombreLocal = 30;

    // ---------------------------------------------------------------------
    // Entrada
    // ---------------------------------------------------------------------

    /// <summary>
    /// Arma las pólizas de un CFDI que llegó. Devuelve las pólizas o el
    /// rechazo con su motivo; una falla a medio camino rechaza el CFDI
    /// entero.
    /// <paramref name="forma"/> decide entre provisión, provisión y pago
    /// o pago directo; un CFDI de pedimento se arma aparte.
    /// </summary>
    public static ResultadoArmado Armar(
        CfdiDescargado cfdi,
        PeticionPoliza peticion,
        FormaPoliza forma,
        PrecedenteCfdi precedente,
        string codigoProveedor,
        IReadOnlyDictionary<string, string> monedaCuenta,
        Func<Guid> nuevoGuid,
        IReadOnlyList<ImpuestoLocalTrasladado>? impuestosLocales = null)
    {
        // Precedente and codigoProveedor are not checked here: a missing supplier code only fails
        // later, in ImpuestosDelPago, and only for payment entries that carry IVA.
        ArgumentNullException.ThrowIfNull(cfdi);
        ArgumentNullException.ThrowIfNull(peticion);
        ArgumentNullException.ThrowIfNull(monedaCuenta);
        ArgumentNullException.ThrowIfNull(nuevoGuid);

        // Validation runs before conversion and tax reading, so a wrong UUID or an unsupported
        // type is reported ahead of any missing exchange rate.
        var faltaValidar = ValidarPeticion(cfdi, peticion, forma, precedente);

        if (faltaValidar != null)
            return ArmadoComun.Rechazar(cfdi, faltaValidar);

        // A null conversion means a foreign-currency CFDI with no TipoCambio; every peso amount
        // later goes through Conv.A, so nothing can be built without it.
        var conv = ArmadoComun.Conversion.Desde(cfdi);

        if (conv == null)
            return ArmadoComun.Rechazar(cfdi, new ArmadoComun.Fallo(
                "sin tipo de cambio: no se puede pasar a pesos",
                [new("tipo de cambio", "el CFDI está en moneda extranjera y no trae TipoCambio")]));

        var leidos = LeerImportes(cfdi, impuestosLocales);

        if (leidos.Error != null)
            return ArmadoComun.Rechazar(cfdi, leidos.Error);

        // A null list of local taxes becomes an empty array here, so the builders can loop over
        // x.Locales without null checks.
        var ctx = new ArmadoComun.Contexto(
            cfdi, leidos.Valor!, conv, peticion, precedente, monedaCuenta, nuevoGuid,
            impuestosLocales ?? Array.Empty<ImpuestoLocalTrasladado>(),
            codigoProveedor, cfdi.NombreEmisor);

        // A customs-entry CFDI skips the forma choice entirely and always yields a single entry.
        if (cfdi.EsPedimento)
        {
            var ped = ArmarPedimento(ctx);

            if (ped.Error != null)
                return ArmadoComun.Rechazar(cfdi, ped.Error);

            return new ResultadoArmado([ped.Valor!], Array.Empty<PolizaRechazada>());
        }

        var polizas = new List<PolizaArmada>();

        if (forma == FormaPoliza.ProvisionYPago)
        {
            var prov = ArmarProvision(ctx, forma);

            if (prov.Error != null)
                return ArmadoComun.Rechazar(cfdi, prov.Error);

            // The payment is built before either entry is added, so if it fails (no payment type
            // or no bank) the provision that was already built is dropped too and nothing
            // half-done is returned.
            var pago = ArmarPagoAparte(ctx);

            if (pago.Error != null)
                return ArmadoComun.Rechazar(cfdi, pago.Error);

            polizas.Add(prov.Valor!);
            polizas.Add(pago.Valor!);
        }
        else if (forma == FormaPoliza.PagoDirecto)
        {
            var pago = ArmarPagoDirecto(ctx);

            if (pago.Error != null)
                return ArmadoComun.Rechazar(cfdi, pago.Error);

            polizas.Add(pago.Valor!);
        }
        else
        {
            // Any forma other than ProvisionYPago or PagoDirecto falls here and is built as a
            // provision alone.
            var prov = ArmarProvision(ctx, forma);

            if (prov.Error != null)
                return ArmadoComun.Rechazar(cfdi, prov.Error);

            polizas.Add(prov.Valor!);
        }

        return new ResultadoArmado(polizas, Array.Empty<PolizaRechazada>());
    }

    /// <summary>
    /// Revisa que la petición y el CFDI se puedan armar como recibido.
    /// </summary>
    private static ArmadoComun.Fallo? ValidarPeticion(
        CfdiDescargado cfdi, PeticionPoliza peticion, FormaPoliza forma, PrecedenteCfdi? precedente)
    {
        // The request must carry exactly one UUID, and it must match the CFDI after trimming and
        // ignoring case; for example, " abc " matches "ABC".
        if (peticion.Uuids.Count != 1
            || !string.Equals(peticion.Uuids[0]?.Trim(), cfdi.Uuid.Trim(), StringComparison.OrdinalIgnoreCase))
            return new ArmadoComun.Fallo("la petición de un CFDI recibido lleva exactamente su UUID", []);

        // Only ingreso (I) and egreso (E) comprobantes are accepted; any other type, such as pago
        // or traslado, is rejected with its letter in the reason.
        var tipo = ArmadoComun.Tipo(cfdi);

        if (tipo != "I" && tipo != "E")
            return new ArmadoComun.Fallo("tipo de comprobante no soportado en recibidos: " + tipo, []);

        if (tipo == "E")
        {
            // La nota solo se arma como provisión, y el precedente del RFC
            // dice si sus importes van negativos o con los lados invertidos.
            if (forma != FormaPoliza.Provision)
                return new ArmadoComun.Fallo(MotivoNotaConPago, []);

            // Origen is read because Armar later applies the note using
            // Precedente.ImportesNegativos, and the null-conditional also covers a null precedent.
            if (precedente?.Origen == null)
                return new ArmadoComun.Fallo(MotivoFormaNota, [new("forma de la nota de crédito",
                    MotivoFormaNota)]);
        }

        // Si el desglose no vino cargado y el CFDI sí trae impuestos, la
        // póliza saldría sin los importes y se dirá.
        if (ArmadoComun.SinDesgloseCargado(cfdi))
            return new ArmadoComun.Fallo("el CFDI no trae su desglose de impuestos cargado", [new(
                "desglose de impuestos", "hay que cargar Impuestos (Include) al leer el CFDI")]);

        return null;
    }

    /// <summary>
    /// Separa los impuestos del comprobante en traslados y retenciones y
    /// rechaza los que el armado de recibidos no sabe colocar.
    /// </summary>
    private static ArmadoComun.Res<ArmadoComun.Importes> LeerImportes(
        CfdiDescargado cfdi,
        IReadOnlyList<ImpuestoLocalTrasladado>? locales)
    {
        // Only taxes at comprobante level are read here; concept-level taxes reach the expense
        // lines through RenglonesDeResultado and each concept's own fields.
        var todos = cfdi.Impuestos.Where(i => i.Origen == DescargaXML.Core.Cfdi.OrigenImpuesto.Comprobante).ToList();
        var trasladosComprobante = todos.Where(i => i.Tipo == DescargaXML.Core.Cfdi.TipoImpuesto.Traslado).ToList();
        var retenidosComprobante = todos.Where(i => i.Tipo == DescargaXML.Core.Cfdi.TipoImpuesto.Retencion).ToList();

        // The codes follow the SAT catalogue, 001 ISR, 002 IVA, 003 IEPS; checks run in this
        // order, so a CFDI with several problems reports the first one found.
        if (trasladosComprobante.Any(t => t.Impuesto == "001"))
            return ArmadoComun.Res<ArmadoComun.Importes>.Mal(new ArmadoComun.Fallo(
                "traslado de ISR no soportado en el armado de recibidos",
                [new("traslado de ISR", "no hay cuenta ni renglón para ese impuesto")]));

        if (trasladosComprobante.Any(t => t.Impuesto == "002" && t.TipoFactor == "Cuota"))
            return ArmadoComun.Res<ArmadoComun.Importes>.Mal(new ArmadoComun.Fallo(
                "IVA en cuota no soportado en el armado de recibidos",
                [new("concepto de IVA", "el concepto DIOT solo existe para IVA en tasa o exento")]));

        // Any retention other than ISR or IVA is rejected, so later code can treat each retention
        // that is not IVA as ISR.
        if (retenidosComprobante.Any(r => r.Impuesto is not ("001" or "002")))
            return ArmadoComun.Res<ArmadoComun.Importes>.Mal(new ArmadoComun.Fallo(
                "retención de IEPS no soportada en el armado de recibidos",
                [new("retención de IEPS", "no hay cuenta ni renglón para ese impuesto")]));

        return ArmadoComun.ImportesDelComprobante(cfdi, trasladosComprobante, retenidosComprobante, locales);
    }

    // ---------------------------------------------------------------------
    // Los tres entregables
    // ---------------------------------------------------------------------

    private static ArmadoComun.Res<PolizaArmada> ArmarProvision(ArmadoComun.Contexto x, FormaPoliza forma)
    {
        var p = x.Peticion;

        // Dentro de una provisión con pago la fecha es la de emisión del
        // CFDI; una provisión sola usa la fecha de la petición si la trae.
        var fecha = (forma == FormaPoliza.ProvisionYPago ? x.Cfdi.Fecha : p.Fecha ?? x.Cfdi.Fecha).Date;
        var concepto = p.Concepto ?? ArmadoComun.ConceptoConNombre(ConceptoProvision, x.NombreCorto);
        // Whether IEPS is creditable depends only on which account codes the request supplies, and
        // this decides below whether IEPS goes to its own account or is added to the expense.
        var iepsAcreditable = IepsAcreditable(p, forma);

        var gasto = RenglonesGasto(x, iepsAcreditable);

        if (gasto.Error != null)
            return ArmadoComun.Res<PolizaArmada>.Mal(gasto.Error);

        var renglones = gasto.Valor!;
        // Lines passed with true are charges (cargo), as with the local-tax line below, and those
        // with false are credits; for example, subtotal 1000, IVA 160 and ISR retained 100 give
        // charges 1000 + 160 = 1160 against credits of 100 retained + 1060 supplier total = 1160.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaAcreditablePendiente),
            PapelContable.IvaAcreditablePendiente, true, x.Imp.Iva);

        if (iepsAcreditable)
            ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePendiente),
                PapelContable.IepsAcreditablePendiente, true, x.Imp.Ieps);

        // Impuestos locales trasladados: cargo a su cuenta.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.ImpuestosLocales),
            PapelContable.ImpuestosLocales, true, x.Imp.Locales);

        // A retention goes to the pending account only when the request supplies that account's
        // code, and to the payable account otherwise.
        var retIvaPara = PapelRetencionProvision(p, PapelContable.IvaRetenidoPendiente, PapelContable.IvaRetenidoPorPagar);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, retIvaPara), retIvaPara,
            false, x.Imp.RetIva);

        var retIsrPara = PapelRetencionProvision(p, PapelContable.IsrRetenidoPendiente, PapelContable.IsrRetenidoPorPagar);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, retIsrPara), retIsrPara,
            false, x.Imp.RetIsr);

        // The supplier is credited with the CFDI total; total: true marks it as the total line.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.Proveedor), PapelContable.Proveedor,
            false, x.Imp.Total, total: true);

        // Notes are turned only after all lines exist, so the expense, taxes and supplier are
        // flipped or made negative together and the entry still balances.
        if (x.EsNota)
            renglones = ArmadoComun.AplicarNota(renglones, x.Precedente.ImportesNegativos);

        // A false payment flag keeps ArmarPoliza from adding tax rows, the refund record or the
        // EG/CH missing-document notice to a provision.
        var spec = new ArmadoComun.Spec(fecha, p.TipoPoliza, concepto, FormaPoliza.Provision, null, false);

        return ArmarPoliza(x, renglones, spec);
    }

    /// <summary>
    /// La retención de la provisión va a su cuenta pendiente si la
    /// petición la trae; de lo contrario, a la de por pagar.
    /// </summary>
    private static PapelContable PapelRetencionProvision(
        PeticionPoliza p, PapelContable pendiente, PapelContable porPagar)
    {
        // Codigo returning null means the request did not supply that account, which is the test
        // used here.
        return ArmadoComun.Codigo(p, pendiente) != null
            ? pendiente
            : porPagar;
    }

    /// <summary>
    /// Pago directo: el gasto y el IVA van a sus cuentas de pagado, las
    /// retenciones a las de por pagar y el total se abona al banco.
    /// </summary>
    private static ArmadoComun.Res<PolizaArmada> ArmarPagoDirecto(ArmadoComun.Contexto x)
    {
        var p = x.Peticion;
        // BancoDe takes the bank from the request or, failing that, from the RFC's precedent; with
        // neither the entry is rejected and asks the user to choose.
        var banco = ArmadoComun.BancoDe(p, x.Precedente);

        if (banco == null)
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(MotivoEligaBanco, [new(
                "banco", "la petición no trae banco y el precedente del RFC no lo da")]));

        var fecha = (p.Fecha ?? x.Cfdi.Fecha).Date;
        var iepsAcreditable = IepsAcreditable(p, FormaPoliza.PagoDirecto);

        var gasto = RenglonesGasto(x, iepsAcreditable);

        if (gasto.Error != null)
            return ArmadoComun.Res<PolizaArmada>.Mal(gasto.Error);

        var renglones = gasto.Valor!;
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaAcreditablePagado),
            PapelContable.IvaAcreditablePagado, true, x.Imp.Iva);

        if (iepsAcreditable)
            ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePagado),
                PapelContable.IepsAcreditablePagado, true, x.Imp.Ieps);

        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.ImpuestosLocales),
            PapelContable.ImpuestosLocales, true, x.Imp.Locales);

        // A direct payment has no earlier provision, so retentions go straight to the payable
        // accounts, with no pending step.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaRetenidoPorPagar),
            PapelContable.IvaRetenidoPorPagar, false, x.Imp.RetIva);

        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IsrRetenidoPorPagar),
            PapelContable.IsrRetenidoPorPagar, false, x.Imp.RetIsr);

        ArmadoComun.AgregarSiHay(renglones, banco, PapelContable.Banco, false, x.Imp.Total, total: true);

        // The spec carries the bank and the payment flag true, which makes ArmarPoliza add the
        // fiscal rows when there is IVA and always add the EG/CH notice.
        var spec = new ArmadoComun.Spec(fecha, p.TipoPoliza,
            p.Concepto ?? ArmadoComun.ConceptoConNombre(PrefijoPago, x.NombreCorto), FormaPoliza.PagoDirecto, banco, true);

        return ArmarPoliza(x, renglones, spec);
    }

    /// <summary>
    /// Pago después de provisionar: cancela al proveedor contra el banco
    /// y pasa el IVA (y el IEPS acreditable) de su cuenta pendiente a la
    /// de pagado.
    /// </summary>
    private static ArmadoComun.Res<PolizaArmada> ArmarPagoAparte(ArmadoComun.Contexto x)
    {
        var p = x.Peticion;

        // La póliza de pago lleva su propio tipo. Sin ese dato se pregunta; no se inventa.
        if (p.TipoPolizaPago is not { } tipoPago)
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(
                MotivoTipoPagoFalta,
                [new("tipo de la póliza de pago", MotivoTipoPagoFalta)]));

        // The bank is checked only after the payment type, so when both are missing the reason
        // given is the payment type.
        var banco = ArmadoComun.BancoDe(p, x.Precedente);

        if (banco == null)
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(MotivoEligaBanco, [new(
                "banco", "la petición no trae banco y el precedente del RFC no lo da")]));

        var renglones = new List<ArmadoComun.Renglon>();
        // The supplier charge cancels the credit left by the provision, and the bank is credited
        // with the same total, so these two lines always balance each other.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.Proveedor), PapelContable.Proveedor,
            true, x.Imp.Total, total: true);
        ArmadoComun.AgregarSiHay(renglones, banco, PapelContable.Banco, false, x.Imp.Total);

        // IVA is moved by an equal charge to paid and credit to pending; for example, IVA 160
        // charges 160 to paid and credits 160 to pending, which leaves the balance unchanged.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaAcreditablePagado),
            PapelContable.IvaAcreditablePagado, true, x.Imp.Iva);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaAcreditablePendiente),
            PapelContable.IvaAcreditablePendiente, false, x.Imp.Iva);

        // The same forma passed by Armar to the provision is used here, so IEPS is moved from
        // pending to paid only when the provision also booked it as creditable.
        if (IepsAcreditable(p, FormaPoliza.ProvisionYPago))
        {
            ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePagado),
                PapelContable.IepsAcreditablePagado, true, x.Imp.Ieps);
            ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePendiente),
                PapelContable.IepsAcreditablePendiente, false, x.Imp.Ieps);
        }

        // The separate payment uses the request date when given, while its paired provision always
        // uses the CFDI issue date.
        var fecha = (p.Fecha ?? x.Cfdi.Fecha).Date;

        // The concept is always the PAGO prefix with the short name; the request's Concepto is
        // used only by the provision.
        var spec = new ArmadoComun.Spec(fecha, tipoPago, ArmadoComun.ConceptoConNombre(PrefijoPago, x.NombreCorto),
            FormaPoliza.Pago, banco, true);

        return ArmarPoliza(x, renglones, spec);
    }

    /// <summary>
    /// Renglones de gasto: el importe neto de descuento y, si el IEPS no
    /// es acreditable, con el IEPS sumado al gasto.
    /// </summary>
    private static ArmadoComun.Res<List<ArmadoComun.Renglon>> RenglonesGasto(ArmadoComun.Contexto x, bool iepsAcreditable)
    {
        // The total and the per-concept function apply the same netting; for example, subtotal
        // 1000, discount 100 and IEPS 80 give 980 when IEPS is not creditable and 900 when it is,
        // the 80 then going to its own account.
        return ArmadoComun.RenglonesDeResultado(
            x,
            PapelContable.Gasto,
            true,
            x.Imp.Subtotal - x.Imp.Descuento + (iepsAcreditable ? 0m : x.Imp.Ieps),
            c => c.Importe - (c.Descuento ?? 0m) + (iepsAcreditable ? 0m : c.IepsTrasladado ?? 0m));
    }

    private static bool IepsAcreditable(PeticionPoliza p, FormaPoliza forma)
    {
        // ProvisionYPago needs both the pending and the paid IEPS codes, because the provision and
        // the later payment must both place IEPS; any other forma, such as Pago, gives false.
        return forma switch
        {
            FormaPoliza.Provision => ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePendiente) != null,
            FormaPoliza.PagoDirecto => ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePagado) != null,
            FormaPoliza.ProvisionYPago => ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePendiente) != null
                                         && ArmadoComun.Codigo(p, PapelContable.IepsAcreditablePagado) != null,
            _ => false
        };
    }

    /// <summary>
    /// CFDI de pedimento: el IVA de importación va a su cuenta de pagado,
    /// el resto del total al gasto y el total se abona al banco.
    /// </summary>
    private static ArmadoComun.Res<PolizaArmada> ArmarPedimento(ArmadoComun.Contexto x)
    {
        var p = x.Peticion;
        // Without an import IVA account the CFDI is rejected and the user is asked how to take it,
        // rather than guessing the account.
        var cuentaIva = ArmadoComun.Codigo(p, PapelContable.IvaImportacionPagado);

        if (cuentaIva == null)
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(MotivoPedimento, [new(
                DatoCuentaIvaImportacion, MotivoPedimento)]));

        // One unreadable amount rejects the whole customs entry, so the sum below can use Value
        // without risk of a null.
        if (x.Cfdi.ConceptosPedimento.Any(c => c.Importe == null))
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(
                "el pedimento trae un importe que no se pudo leer del XML",
                [new(DatoImporteIvaPedimento, "el XML no trae un importe legible; no se supone")]));

        // The customs IVA is the sum of all customs-entry concept amounts; for example, concepts
        // of 500 and 300 give 800.
        var ivaPedimento = x.Cfdi.ConceptosPedimento.Sum(c => c.Importe!.Value);
        var banco = ArmadoComun.BancoDe(p, x.Precedente);

        if (banco == null)
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(MotivoEligaBanco, [new(
                "banco", "la petición no trae banco y el precedente del RFC no lo da")]));

        var renglones = new List<ArmadoComun.Renglon>();
        ArmadoComun.AgregarSiHay(renglones, cuentaIva, PapelContable.IvaImportacionPagado, true, ivaPedimento);
        // The expense takes whatever is left of the total; for example, total 5000 with customs
        // IVA 800 charges 4200 to the expense and credits 5000 to the bank.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.Gasto), PapelContable.Gasto,
            true, x.Imp.Total - ivaPedimento);
        ArmadoComun.AgregarSiHay(renglones, banco, PapelContable.Banco, false, x.Imp.Total, total: true);

        var fecha = (p.Fecha ?? x.Cfdi.Fecha).Date;
        var spec = new ArmadoComun.Spec(fecha, p.TipoPoliza,
            p.Concepto ?? ArmadoComun.ConceptoConNombre(PrefijoPago, x.NombreCorto), FormaPoliza.PagoDirecto, banco, true);

        // This path builds its movements itself instead of calling ArmarPoliza, so no tax rows or
        // refund record are produced, and the EG/CH notice is added here by hand.
        var movs = ArmadoComun.Movimientos(x, renglones, fecha);

        if (movs.Error != null)
            return ArmadoComun.Res<PolizaArmada>.Mal(movs.Error);

        return ArmadoComun.Res<PolizaArmada>.Ok(ArmadoComun.Poliza(x, spec, movs.Valor!,
            Array.Empty<ImpuestoArmado>(), Array.Empty<DevolucionIvaArmada>(), null,
            faltantes: [new FaltanteContabilizacion("documento bancario (EG/CH)",
                "el armado no recibe el documento de muestra de Bancos; la póliza sale sin EG/CH")]));
    }

    /// <summary>
    /// Ensamblador compartido por las pólizas: arma los movimientos y, en
    /// la póliza de pago, los impuestos y la devolución de IVA.
    /// </summary>
    private static ArmadoComun.Res<PolizaArmada> ArmarPoliza(
        ArmadoComun.Contexto x, List<ArmadoComun.Renglon> renglones, ArmadoComun.Spec spec)
    {
        // Movements come first, so an error in them returns before any GUID is taken for tax rows.
        var movs = ArmadoComun.Movimientos(x, renglones, spec.Fecha);

        if (movs.Error != null)
            return ArmadoComun.Res<PolizaArmada>.Mal(movs.Error);

        var impuestos = new List<ImpuestoArmado>();
        var devoluciones = new List<DevolucionIvaArmada>();
        var faltantes = new List<FaltanteContabilizacion>();

        // Solo la póliza de PAGO con IVA lleva impuestos y devolución.
        if (spec.EsPago && x.Imp.Traslados.Any(t => t.Impuesto == "002"))
        {
            var fiscal = ImpuestosDelPago(x, spec);

            if (fiscal.Error != null)
                return ArmadoComun.Res<PolizaArmada>.Mal(fiscal.Error);

            impuestos.AddRange(fiscal.Valor!.Impuestos);
            devoluciones.AddRange(fiscal.Valor.Devoluciones);
            faltantes.AddRange(fiscal.Valor.Faltantes);
        }

        var faltantesCompletos = new List<FaltanteContabilizacion>(faltantes);

        if (spec.EsPago)
            faltantesCompletos.Add(new FaltanteContabilizacion("documento bancario (EG/CH)",
                "el armado no recibe el documento de muestra de Bancos; la póliza sale sin EG/CH"));

        return ArmadoComun.Res<PolizaArmada>.Ok(ArmadoComun.Poliza(x, spec, movs.Valor!, impuestos, devoluciones, null, faltantes: faltantesCompletos));
    }

    /// <summary>
    /// Impuestos y devolución de IVA de la póliza de pago: un renglón por
    /// cada IVA e IEPS trasladado y cada impuesto local, y las retenciones
    /// con su tasa calculada sobre la base del IVA trasladado.
    /// </summary>
    private static ArmadoComun.Res<PagoFiscal> ImpuestosDelPago(ArmadoComun.Contexto x, ArmadoComun.Spec spec)
    {
        // A supplier code is needed for every tax row and the refund record; without it the whole
        // entry is rejected, not just the fiscal part.
        if (x.CodigoProveedor == null)
            return ArmadoComun.Res<PagoFiscal>.Mal(new ArmadoComun.Fallo(MotivoSinProveedor, [new(
                "código del proveedor en CONTPAQi",
                "el RFC del proveedor no está en Proveedores de la ct…; sin él no hay renglones I ni V")]));

        var proveedor = x.CodigoProveedor;
        var banco = spec.Banco;
        var impuestos = new List<ImpuestoArmado>();
        var ivas = new List<CfdiImpuesto>();
        // The GUID of the first IVA row is kept as the parent of every retention row; it stays
        // null only if no IVA row is made.
        Guid? raiz = null;
        var faltantes = new List<FaltanteContabilizacion>();
        var totIva = 0m;
        var totBaseIva = 0m;
        var totIeps = 0m;
        var totIvaRetenido = 0m;
        var totIsrRetenido = 0m;

        // Only IVA (002) and IEPS (003) traslados get rows; LeerImportes has already rejected ISR
        // traslados and IVA by cuota, so no other case is handled.
        foreach (var t in x.Imp.Traslados)
        {
            if (t.Impuesto == "002")
            {
                // An IVA rate with no DIOT concept rejects the whole entry instead of leaving a
                // row without a concept.
                var concepto = ArmadoComun.ConceptoDeIva(t.TipoFactor, ArmadoComun.Pct(t));

                if (concepto == null)
                {
                    return ArmadoComun.Res<PagoFiscal>.Mal(new ArmadoComun.Fallo($"la tasa de IVA {ArmadoComun.Pct(t)} % no tiene concepto DIOT", [new(
                        "concepto de IVA", $"la tasa {ArmadoComun.Pct(t)} % no está en la tabla de D5")]));
                }

                var guidIva = x.NuevoGuid();
                raiz ??= guidIva;
                // A missing base counts as zero, and both base and amount are converted to pesos
                // before being added to the totals that the refund and the retention rates use.
                var baseCifra = x.Conv.A(t.Base ?? 0m);
                var valor = x.Conv.A(t.Importe);
                ivas.Add(t);
                totIva += valor;
                totBaseIva += baseCifra;

                impuestos.Add(ImpuestoI(x, spec, proveedor, banco, 2, 1, ArmadoComun.FactorImpuesto(t), ArmadoComun.Pct(t),
                    baseCifra, valor, guidIva, null, concepto.Value.Codigo, concepto.Value.Concepto, 1, baseCifra));
            }
            else if (t.Impuesto == "003")
            {
                var guidIeps = x.NuevoGuid();
                var baseIeps = x.Conv.A(t.Base ?? 0m);
                var valorIeps = x.Conv.A(t.Importe);
                totIeps += valorIeps;

                // IEPS rows carry "0" for concept and subconcept and zero as deductible and IETU,
                // where IVA rows carry the DIOT concept, 1, and their base.
                impuestos.Add(ImpuestoI(x, spec, proveedor, banco, 3, 1, ArmadoComun.FactorImpuesto(t), ArmadoComun.Pct(t),
                    baseIeps, valorIeps, guidIeps, null, "0", "0", 0, 0m));
            }
        }

        foreach (var local in x.Locales)
        {
            var guidLocal = x.NuevoGuid();
            var importeLocal = x.Conv.A(local.Importe);

            // Local taxes have no rate or base here, only their converted amount, and their
            // trimmed names are cut to LongitudNombreLocal characters.
            impuestos.Add(ImpuestoI(x, spec, proveedor, banco, 4, 1, 1, 0m, 0m, importeLocal, guidLocal, null,
                "0", "0", 0, 0m, ArmadoComun.Recortar(local.Nombre.Trim(), LongitudNombreLocal)));
        }

        // A zero IVA base with retentions present is recorded as a missing item rather than a
        // failure, and the rates below then fall back to zero.
        if (x.Imp.Retenciones.Count > 0 && totBaseIva == 0m)
            faltantes.Add(new FaltanteContabilizacion("tasa de retención",
                "la base del IVA trasladado es cero; la tasa de las retenciones queda en cero"));

        foreach (var r in x.Imp.Retenciones)
        {
            var guid = x.NuevoGuid();
            var importe = x.Conv.A(r.Importe);
            var esIva = r.Impuesto == "002";

            if (esIva)
                totIvaRetenido += importe;
            else
                totIsrRetenido += importe;

            // The rate is the retention over the total IVA base, rounded to four decimals with
            // halves away from zero; for example, 106.67 over a base of 1000 gives 10.6670.
            var tasa = totBaseIva == 0m ? 0m : Math.Round(importe / totBaseIva * 100, 4, MidpointRounding.AwayFromZero);

            // Retentions use 2 for IVA and 1 for ISR as the tax code and 2 as the movement type,
            // against 1 for traslados, and each points to the first IVA row's GUID.
            impuestos.Add(ImpuestoI(x, spec, proveedor, banco, esIva ? 2 : 1, 2, 1, tasa, totBaseIva, importe, guid, raiz,
                "0", "0", 0, 0m));
        }

        // La tasa de la devolución es la del IVA no exento de mayor importe.
        var ivaPrincipal = ivas
            .Where(f => f.TipoFactor != "Exento")
            .OrderByDescending(f => f.Importe)
            .FirstOrDefault();

        // This method runs only when a 002 traslado exists and returns early on any that lacks a
        // concept, so the ivas list is never empty here and the All check below is true only when
        // every IVA is exempt.
        var total = x.Conv.A(x.Imp.Total);
        // Base plus IVA fills two fields of the refund record; for example, base 1000 and IVA 160
        // give 1160.
        var baseMasIva = totBaseIva + totIva;
        var devolucion = new DevolucionIvaArmada(
            proveedor,
            baseMasIva,
            ivaPrincipal == null ? 0m : ArmadoComun.Pct(ivaPrincipal),
            totBaseIva,
            totIva,
            true,
            ivas.All(f => f.TipoFactor == "Exento"),
            ArmadoComun.Limpia(x.Cfdi.Serie),
            ArmadoComun.Limpia(x.Cfdi.Folio),
            x.Referencia,
            impuestos.Where(i => i.Impuesto == 4).Sum(i => i.ImpImpuesto),
            baseMasIva,
            totIvaRetenido,
            totIsrRetenido,
            total,
            spec.Fecha.Year,
            spec.Fecha.Month,
            banco,
            0m,
            x.Uuid,
            x.Cfdi.RfcEmisor.Trim(),
            totIeps,
            totBaseIva);

        return ArmadoComun.Res<PagoFiscal>.Ok(new PagoFiscal(impuestos, [devolucion], faltantes));
    }

    /// <summary>
    /// Builds one tax row that shares the supplier, period, bank, series, folio, reference and UUID
    /// of the entry; the caller supplies the tax code, movement type, rate, amounts, GUID, parent
    /// and concepts.
    /// </summary>
    private static ImpuestoArmado ImpuestoI(
        ArmadoComun.Contexto x, ArmadoComun.Spec spec, string codigoProveedor, string banco,
        int impuesto, int tipoMovimiento, int tipoFactor, decimal tasa, decimal baseCifra, decimal importe,
        Guid guid, Guid? padre, string concepto, string subconcepto, int deducible, decimal ietu,
        string? nombreLocal = null)
    {
        return new ImpuestoArmado(codigoProveedor, spec.Fecha.Year, spec.Fecha.Month, banco, true,
            ArmadoComun.Limpia(x.Cfdi.Serie), ArmadoComun.Limpia(x.Cfdi.Folio),
            x.Referencia, x.Uuid, 2, true, tipoMovimiento, tipoFactor, impuesto, 0,
            nombreLocal, tasa, baseCifra, importe, importe, true,
            0m, 0m, ietu, guid, padre, concepto, subconcepto, "0", 100m, deducible);
    }

    /// <summary>
    /// Carries the tax rows, the single refund record and the missing items from ImpuestosDelPago
    /// back to ArmarPoliza.
    /// </summary>
    private sealed record PagoFiscal(
        IReadOnlyList<ImpuestoArmado> Impuestos,
        IReadOnlyList<DevolucionIvaArmada> Devoluciones,
        IReadOnlyList<FaltanteContabilizacion> Faltantes);
}
