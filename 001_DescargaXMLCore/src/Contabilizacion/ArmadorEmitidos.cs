using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Arma polizas pre-llenadas desde CFDIs EMITIDOS por el contribuyente. Es la
/// contraparte de ArmadorPolizas: el de emitidos contabiliza las ventas y sus
/// cobros, el de recibidos contabiliza los gastos y su pago.
///
/// Tres formas:
///
///  - Provision + pago: dos polizas. La venta deja el IVA y el IEPS en "no
///    cobrado" y el cobro los traspasa al cobrado contra el banco.
///
///  - Pago directo: UNA sola poliza, con el banco como contrapartida y los
///    impuestos cobrados desde el primer momento.
///
///  - Provision sola: solo la venta; el IVA queda en "Traslado IVA no cobrado".
///
/// La nota de credito (tipo E) solo se arma como provision, y si sus importes
/// van negativos o con los lados invertidos lo dice el precedente del RFC.
///
/// El costo de ventas y el inventario no salen del CFDI: la poliza se arma y
/// se avisa como faltante. Sin banco, sin tipo de la poliza de pago o sin la
/// cuenta de IEPS trasladado que la forma necesita, el CFDI se rechaza.
/// </summary>
public static class ArmadorEmitidos
{
    public const string ConceptoVenta = "VENTAS DEL DÍA";
    public const string ConceptoCobro = "COBRANZA DEL DÍA";
    public const string ConceptoDevolucion = "Devolución sobre venta";

    public const string MotivoNotaConPago =
        "la nota de crédito emitida solo se arma como provisión; su pago se registra aparte";

    public const string MotivoEligaBanco = "elige el banco";

    public const string MotivoNoCuadra =
        "la póliza no cuadra: el desglose del CFDI no suma su total " +
        "(¿hay descuento sin conceptos cargados?)";

    public const string MotivoFormaNota =
        "la nota de crédito no tiene precedente del RFC: no se sabe si sus " +
        "importes van negativos o con los lados invertidos";

    public const string MotivoTipoPagoFalta =
        "indica el tipo de la póliza de pago (TipoPolizaPago en la petición)";

    public const string DatoCostoVentas = "costo de ventas";
    public const string MotivoCostoVentas =
        "el costo de ventas y el inventario no salen del CFDI; regístralo en tu póliza de costo";

    public const string DatoCuentaIeps = "cuenta de IEPS trasladado";
    public const string MotivoCuentaIeps =
        "la cuenta de IEPS trasladado no está en el historial del RFC ni en la petición; " +
        "no se supone";

    public static ResultadoArmado Armar(
        CfdiDescargado cfdi,
        PeticionPoliza peticion,
        FormaPoliza forma,
        PrecedenteCfdi? precedente,
        IReadOnlyDictionary<string, string> monedaCuenta,
        Func<Guid> nuevoGuid,
        IReadOnlyList<ImpuestoLocalTrasladado>? impuestosLocales = null)
    {
        // The precedent and the local taxes may be null. The other arguments may not.
        ArgumentNullException.ThrowIfNull(cfdi);
        ArgumentNullException.ThrowIfNull(peticion);
        ArgumentNullException.ThrowIfNull(monedaCuenta);
        ArgumentNullException.ThrowIfNull(nuevoGuid);

        var fallo = ValidarPeticion(cfdi, peticion, forma, precedente);
        if (fallo != null) return ArmadoComun.Rechazar(cfdi, fallo);

        // No conversion means a foreign-currency CFDI without an exchange rate.
        var conv = ArmadoComun.Conversion.Desde(cfdi);
        if (conv == null)
        {
            return ArmadoComun.Rechazar(cfdi, new ArmadoComun.Fallo(
                "sin tipo de cambio: no se puede pasar a pesos",
                [new("tipo de cambio", "el CFDI está en moneda extranjera y no trae TipoCambio")]));
        }

        var leido = LeerImportes(cfdi, impuestosLocales);
        if (leido.Error != null)
            return ArmadoComun.Rechazar(cfdi, leido.Error);

        // This is checked before any entry is built, so an invoice with IEPS and a missing account
        // fails before work is done.
        var fallaIeps = FaltaCuentaIeps(leido.Valor, peticion, forma);
        if (fallaIeps != null)
            return ArmadoComun.Rechazar(cfdi, fallaIeps);

        // A missing list of local taxes becomes empty, so later steps never see null.
        var x = new ArmadoComun.Contexto(cfdi, leido.Valor, conv, peticion, precedente,
            monedaCuenta, nuevoGuid, impuestosLocales ?? [], null, cfdi.NombreReceptor);

        var polizas = new List<PolizaArmada>();
        // Both pieces are built before either is added, so a failure in the collection entry
        // rejects the whole CFDI and no lone sales entry is returned.
        if (forma == FormaPoliza.ProvisionYPago)
        {
            var provision = ArmarVenta(x, forma);
            if (provision.Error != null)
                return ArmadoComun.Rechazar(cfdi, provision.Error);
            var cobro = ArmarCobro(x);
            if (cobro.Error != null)
                return ArmadoComun.Rechazar(cfdi, cobro.Error);
            polizas.Add(provision.Valor);
            polizas.Add(cobro.Valor);
        }
        else if (forma == FormaPoliza.PagoDirecto)
        {
            var directo = ArmarCobroDirecto(x);
            if (directo.Error != null)
                return ArmadoComun.Rechazar(cfdi, directo.Error);
            polizas.Add(directo.Valor);
        }
        else
        {
            var provision = ArmarVenta(x, forma);
            if (provision.Error != null)
                return ArmadoComun.Rechazar(cfdi, provision.Error);
            polizas.Add(provision.Valor);
        }
        // The result holds one entry for provision-only or direct payment, and two for provision
        // and payment.
        return new ResultadoArmado(polizas, []);
    }

    // Que el CFDI de verdad es de emitidos y el informante trae todo.
    private static ArmadoComun.Fallo? ValidarPeticion(
        CfdiDescargado cfdi, PeticionPoliza peticion, FormaPoliza forma,
        PrecedenteCfdi? precedente)
    {
        // The request must carry exactly this UUID. It is compared trimmed and ignoring case.
        if (peticion.Uuids.Count != 1 ||
            !string.Equals(peticion.Uuids[0]?.Trim(), cfdi.Uuid.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new ArmadoComun.Fallo(
                "la petición de un CFDI emitido lleva exactamente su UUID",
                []);
        }

        var tipo = ArmadoComun.Tipo(cfdi);
        // Only income (I) and credit notes (E) are handled here.
        if (tipo is not ("I" or "E"))
        {
            return new ArmadoComun.Fallo(
                $"tipo de comprobante no soportado en emitidos: {tipo}",
                []);
        }

        // La nota de credito emitida solo se arma como provision: su pago se
        // registra aparte.
        if (tipo == "E" && forma != FormaPoliza.Provision)
            return new ArmadoComun.Fallo(MotivoNotaConPago, []);

        // Para la nota de credito no hay de donde saber, con un CFDI suelto, si
        // sus importes van negativos o si cargo y abono van invertidos: por eso
        // su forma la aporta el historial del RFC.
        if (tipo == "E" && precedente?.Origen == null)
            return new ArmadoComun.Fallo(MotivoFormaNota,
                [new("forma de la nota de crédito", MotivoFormaNota)]);

        // Sin el desglose cargado no hay IVA ni tasa de IVA a la que mapearlo.
        if (ArmadoComun.SinDesgloseCargado(cfdi))
        {
            return new ArmadoComun.Fallo(
                "el CFDI no trae su desglose de impuestos cargado",
                [new("desglose de impuestos", "hay que cargar Impuestos (Include) al leer el CFDI")]);
        }
        return null;
    }

    // El desglose que el emitido si puede aportar: lo que no se soporta
    // rechaza el CFDI.
    private static ArmadoComun.Res<ArmadoComun.Importes> LeerImportes(
        CfdiDescargado cfdi, IReadOnlyList<ImpuestoLocalTrasladado>? locales)
    {
        // Only taxes at invoice level are read, so concept-level rows do not add to these amounts.
        var nivelComprobante = cfdi.Impuestos.Where(i => i.Origen == OrigenImpuesto.Comprobante).ToList();
        var traslados = nivelComprobante.Where(i => i.Tipo == TipoImpuesto.Traslado).ToList();
        var retenciones = nivelComprobante.Where(i => i.Tipo == TipoImpuesto.Retencion).ToList();

        if (traslados.Any(t => t.Impuesto == "001"))
        {
            return ArmadoComun.Res<ArmadoComun.Importes>.Mal(new ArmadoComun.Fallo(
                "traslado de ISR no soportado en el armado de emitidos",
                [new("traslado de ISR", "no hay cuenta ni renglón para ese impuesto")]));
        }

        // IVA by fixed amount is rejected because the IVA summary has boxes only for rates and
        // exempt.
        if (traslados.Any(t => t.Impuesto == "002" && t.TipoFactor == "Cuota"))
        {
            return ArmadoComun.Res<ArmadoComun.Importes>.Mal(new ArmadoComun.Fallo(
                "IVA en cuota no soportado en el armado de emitidos",
                [new("concepto de IVA", "la causación de IVA de clientes solo cubre tasa o exento")]));
        }

        // Only ISR and IVA withholdings pass this check. AgregarRetenciones relies on that.
        if (retenciones.Any(r => r.Impuesto is not ("001" or "002")))
        {
            return ArmadoComun.Res<ArmadoComun.Importes>.Mal(new ArmadoComun.Fallo(
                "retención de IEPS no soportada en el armado de emitidos",
                [new("retención de IEPS", "no hay cuenta ni renglón para ese impuesto")]));
        }

        return ArmadoComun.ImportesDelComprobante(cfdi, traslados, retenciones, locales);
    }

    // VENTAS DEL DIA: al cliente, el ingreso y los impuestos, que en la venta
    // quedan como no cobrados.
    private static ArmadoComun.Res<PolizaArmada> ArmarVenta(
        ArmadoComun.Contexto x, FormaPoliza forma)
    {
        var p = x.Peticion;
        // With provision and payment, the sale always takes the CFDI date and the request date
        // goes only to the collection entry. Other forms take the request date first. Either way
        // the time of day is dropped.
        var fecha = (forma == FormaPoliza.ProvisionYPago ? x.Cfdi.Fecha : p.Fecha ?? x.Cfdi.Fecha).Date;
        var tipo = p.TipoPoliza;
        var concepto = p.Concepto ?? (x.EsNota ? ConceptoDevolucion : ConceptoVenta);

        // El ingreso sale del CFDI o no sale.
        var r = RenglonesDeIngreso(x);
        if (r.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(r.Error);
        var renglones = r.Valor;

        // IVA, IEPS e impuestos locales: en la venta, provision.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaTrasladadoNoCobrado), PapelContable.IvaTrasladadoNoCobrado, false, x.Imp.Iva);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsTrasladadoNoCobrado), PapelContable.IepsTrasladadoNoCobrado, false, x.Imp.Ieps);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.ImpuestosLocales), PapelContable.ImpuestosLocales, false, x.Imp.Locales);

        AgregarRetenciones(renglones, x);

        // El cliente cierra la poliza por el total, al cargo; en la nota de
        // credito la forma del precedente ajusta los renglones.
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.Cliente), PapelContable.Cliente, cargo: true, x.Imp.Total, total: true);

        // This runs after all rows, including the client, so the credit note's sign or side flip
        // covers the whole entry. The precedent is never null here, because ValidarPeticion
        // rejects type E without a precedent origin.
        if (x.EsNota) renglones = ArmadoComun.AplicarNota(renglones, x.Precedente!.ImportesNegativos);

        var spec = new ArmadoComun.Spec(fecha, tipo, concepto, FormaPoliza.Provision, null, false);
        var movs = ArmadoComun.Movimientos(x, renglones, fecha);
        if (movs.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(movs.Error);

        // El costo de ventas no sale del CFDI: la poliza se arma igual y el
        // costo queda como faltante.
        var poliza = ArmadoComun.Poliza(x, spec, movs.Valor, [], [], null, FaltantesDeVenta());
        return ArmadoComun.Res<PolizaArmada>.Ok(poliza);
    }

    // PAGO DIRECTO: todo en la misma fecha y poliza, con el banco como
    // contrapartida y los impuestos cobrados desde el primer instante.
    private static ArmadoComun.Res<PolizaArmada> ArmarCobroDirecto(ArmadoComun.Contexto x)
    {
        var p = x.Peticion;
        var banco = ArmadoComun.BancoDe(p, x.Precedente);
        if (banco == null)
        {
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(
                MotivoEligaBanco,
                [new("banco", "la petición no trae banco y el precedente del RFC no lo da")]));
        }

        // Direct payment uses the request date if given, or else the CFDI date.
        var fecha = (p.Fecha ?? x.Cfdi.Fecha).Date;
        var tipo = p.TipoPoliza;

        // El ingreso es del mismo acto: pago directo no deja nada para la
        // provision.
        var r = RenglonesDeIngreso(x);
        if (r.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(r.Error);
        var renglones = r.Valor;

        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaTrasladadoCobrado), PapelContable.IvaTrasladadoCobrado, false, x.Imp.Iva);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsTrasladadoCobrado), PapelContable.IepsTrasladadoCobrado, false, x.Imp.Ieps);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.ImpuestosLocales), PapelContable.ImpuestosLocales, false, x.Imp.Locales);

        AgregarRetenciones(renglones, x);

        // The bank is debited for the full total and closes the entry, taking the client's place
        // in the sale.
        ArmadoComun.AgregarSiHay(renglones, banco, PapelContable.Banco, cargo: true, x.Imp.Total, total: true);

        var spec = new ArmadoComun.Spec(fecha, tipo, p.Concepto ?? ConceptoCobro, FormaPoliza.PagoDirecto, banco, true);
        var movs = ArmadoComun.Movimientos(x, renglones, fecha);
        if (movs.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(movs.Error);

        // The tax breakdown and IVA summary go only on entries that touch the bank. The sales
        // entry carries none.
        var imp = ImpuestosDelCobro(x, spec);
        if (imp.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(imp.Error);

        var poliza = ArmadoComun.Poliza(x, spec, movs.Valor, imp.Valor.Impuestos, [], imp.Valor.Causacion, FaltantesDeVenta());
        return ArmadoComun.Res<PolizaArmada>.Ok(poliza);
    }

    // COBRANZA DEL DIA: el IVA y el IEPS no cobrados pasan al cobrado, y al
    // cliente se le baja el total cobrado contra el banco.
    private static ArmadoComun.Res<PolizaArmada> ArmarCobro(ArmadoComun.Contexto x)
    {
        var p = x.Peticion;
        // El tipo de la poliza de pago se pide en la peticion y sin el no hay
        // poliza.
        if (p.TipoPolizaPago is not int tipoPago)
        {
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(
                MotivoTipoPagoFalta,
                [new("tipo de la póliza de pago", MotivoTipoPagoFalta)]));
        }

        // El banco sale de la peticion o del precedente del RFC.
        var banco = ArmadoComun.BancoDe(p, x.Precedente);
        if (banco == null)
        {
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(
                MotivoEligaBanco,
                [new("banco", "la petición no trae banco y el precedente del RFC no lo da")]));
        }

        var fecha = (p.Fecha ?? x.Cfdi.Fecha).Date;

        var renglones = new List<ArmadoComun.Renglon>();
        // Bank and client move by the same total. Each tax is debited out of "not collected" and
        // credited into "collected", so every pair balances. Example: total 116 with IVA 16 gives
        // bank debit 116, client credit 116, IVA not collected debit 16 and IVA collected credit
        // 16.
        ArmadoComun.AgregarSiHay(renglones, banco, PapelContable.Banco, cargo: true, x.Imp.Total, total: true);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.Cliente), PapelContable.Cliente, cargo: false, x.Imp.Total);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaTrasladadoNoCobrado), PapelContable.IvaTrasladadoNoCobrado, cargo: true, x.Imp.Iva);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IvaTrasladadoCobrado), PapelContable.IvaTrasladadoCobrado, cargo: false, x.Imp.Iva);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsTrasladadoNoCobrado), PapelContable.IepsTrasladadoNoCobrado, cargo: true, x.Imp.Ieps);
        ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(p, PapelContable.IepsTrasladadoCobrado), PapelContable.IepsTrasladadoCobrado, cargo: false, x.Imp.Ieps);
        // Las retenciones no entran aqui: se asientan en la provision.

        var spec = new ArmadoComun.Spec(fecha, tipoPago, p.Concepto ?? ConceptoCobro, FormaPoliza.Pago, banco, true);
        var movs = ArmadoComun.Movimientos(x, renglones, fecha);
        if (movs.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(movs.Error);

        var imp = ImpuestosDelCobro(x, spec);
        if (imp.Error != null) return ArmadoComun.Res<PolizaArmada>.Mal(imp.Error);

        var poliza = ArmadoComun.Poliza(x, spec, movs.Valor, imp.Valor.Impuestos, [], imp.Valor.Causacion, []);
        return ArmadoComun.Res<PolizaArmada>.Ok(poliza);
    }

    // INGRESO: subtotal en pesos menos descuento, repartido por concepto.
    private static ArmadoComun.Res<List<ArmadoComun.Renglon>> RenglonesDeIngreso(
        ArmadoComun.Contexto x) => ArmadoComun.RenglonesDeResultado(x,
        PapelContable.Ingreso, cargo: false,
        importeTotal: x.Imp.Subtotal - x.Imp.Descuento,
        importeDeConcepto: c => c.Importe - (c.Descuento ?? 0));

    // RETENCIONES: IVA e ISR retenidos, al cargo.
    private static void AgregarRetenciones(List<ArmadoComun.Renglon> renglones, ArmadoComun.Contexto x)
    {
        foreach (var r in x.Imp.Retenciones)
        {
            // Anything that is not IVA is booked as ISR withheld. This holds only because
            // LeerImportes already rejected withholdings other than 001 and 002.
            var papel = r.Impuesto == "002" ? PapelContable.IvaRetenidoAFavor : PapelContable.IsrRetenidoAFavor;
            ArmadoComun.AgregarSiHay(renglones, ArmadoComun.Codigo(x.Peticion, papel), papel, cargo: true, r.Importe);
        }
    }

    /// <summary>
    /// A new list is built on each call, so entries never share it.
    /// </summary>
    private static List<FaltanteContabilizacion> FaltantesDeVenta() =>
    [
        new FaltanteContabilizacion(DatoCostoVentas, MotivoCostoVentas)
    ];

    // Con IEPS en el CFDI, cada cuenta de IEPS trasladado que la forma usa
    // tiene que venir: provision y pago usa la no cobrada y la cobrada, pago
    // directo la cobrada y la provision sola la no cobrada.
    private static ArmadoComun.Fallo? FaltaCuentaIeps(ArmadoComun.Importes imp, PeticionPoliza p, FormaPoliza forma)
    {
        // Without IEPS no IEPS account is asked for, whatever the form.
        if (imp.Ieps == 0) return null;
        PapelContable[] posibles = (forma == FormaPoliza.ProvisionYPago
            ? new[] { PapelContable.IepsTrasladadoNoCobrado, PapelContable.IepsTrasladadoCobrado }
            : (forma == FormaPoliza.PagoDirecto
                ? new[] { PapelContable.IepsTrasladadoCobrado }
                : new[] { PapelContable.IepsTrasladadoNoCobrado }));
        // Every account the form uses has to resolve. With provision and payment, having only one
        // of the two IEPS accounts still rejects.
        if (posibles.All(papel => ArmadoComun.Codigo(p, papel) != null)) return null;
        return new ArmadoComun.Fallo("falta la cuenta de IEPS trasladado",
            [new(DatoCuentaIeps, MotivoCuentaIeps)]);
    }

    // Desglose de impuestos del cobro: el IVA se agrupa por tasa en las
    // casillas de la causacion de IVA de clientes. Sin casilla para la tasa,
    // el CFDI se rechaza en vez de inventar.
    private static ArmadoComun.Res<CobroFiscal> ImpuestosDelCobro(ArmadoComun.Contexto x, ArmadoComun.Spec spec)
    {
        var impuestos = new List<ImpuestoArmado>();
        var porTasa = new Dictionary<TasaIva, (decimal Base, decimal Iva)>();

        // Only IVA transfers count toward the per-rate summary. IEPS is left out.
        foreach (var t in x.Imp.Traslados.Where(t => t.Impuesto == "002"))
        {
            var tasa = TasaDe(t);
            if (tasa == null)
            {
                return ArmadoComun.Res<CobroFiscal>.Mal(new ArmadoComun.Fallo(
                    $"la tasa de IVA {ArmadoComun.Pct(t)} % no tiene casilla en la causación de IVA",
                    [new("tasa de IVA", $"la tasa {ArmadoComun.Pct(t)} % no está en la causación de IVA de clientes (16, 8, 0 o exento)")]));
            }
            // A missing base counts as 0. Base and IVA are converted to pesos before they are
            // summed.
            var baseCifra = x.Conv.A(t.Base ?? 0);
            var iva = x.Conv.A(t.Importe);
            // The first transfer at a rate starts from (0, 0). Later ones at the same rate add to
            // it.
            var (b, i) = porTasa.GetValueOrDefault(tasa.Value);
            porTasa[tasa.Value] = (b + baseCifra, i + iva);

            impuestos.Add(ImpuestoIvaCobro(x, spec, t, baseCifra, iva));
        }

        // With no IVA transfers there is no IVA summary, only an empty list.
        if (impuestos.Count == 0) return ArmadoComun.Res<CobroFiscal>.Ok(new CobroFiscal(impuestos, null));

        var c16 = porTasa.GetValueOrDefault(TasaIva.Dieciseis);
        var c8 = porTasa.GetValueOrDefault(TasaIva.Ocho);
        var c0 = porTasa.GetValueOrDefault(TasaIva.Cero);
        var cex = porTasa.GetValueOrDefault(TasaIva.Exento);

        // Year and month come from the entry date, not the CFDI date. Each box total is base plus
        // IVA. Example: base 1000 at 16 % gives 1160, 1000 and 160.
        var causacion = new CausacionIvaArmada(
            spec.Fecha.Year, spec.Fecha.Month,
            c16.Base + c16.Iva, c16.Base, c16.Iva,
            c8.Base + c8.Iva, c8.Base, c8.Iva,
            c0.Base + c0.Iva, c0.Base,
            cex.Base + cex.Iva, cex.Base);
        return ArmadoComun.Res<CobroFiscal>.Ok(new CobroFiscal(impuestos, causacion));
    }

    /// <summary>
    /// Total is base plus IVA, and each row takes a fresh id from nuevoGuid.
    /// </summary>
    private static ImpuestoArmado ImpuestoIvaCobro(
        ArmadoComun.Contexto x, ArmadoComun.Spec spec, CfdiImpuesto t, decimal baseCifra, decimal iva)
    {
        return new ImpuestoArmado(
            null,
            spec.Fecha.Year,
            spec.Fecha.Month,
            null,
            true,
            ArmadoComun.Limpia(x.Cfdi.Serie),
            ArmadoComun.Limpia(x.Cfdi.Folio),
            x.Referencia,
            x.Uuid,
            1,
            true,
            1,
            ArmadoComun.FactorImpuesto(t),
            2,
            2,
            null,
            ArmadoComun.Pct(t),
            baseCifra,
            iva,
            baseCifra + iva,
            false,
            0,
            baseCifra,
            0,
            x.NuevoGuid(),
            null,
            "0",
            "0",
            "0",
            100,
            0);
    }

    // Tasa de IVA del traslado: exento por su factor, el resto por su
    // porcentaje.
    private static TasaIva? TasaDe(CfdiImpuesto t)
    {
        // Exempt is decided by its factor first, so an exempt transfer is never classed by
        // percentage.
        if (t.TipoFactor == "Exento") return TasaIva.Exento;
        // Any other percentage returns null, and the caller rejects the CFDI instead of picking a
        // box.
        return ArmadoComun.Pct(t) switch
        {
            16 => TasaIva.Dieciseis,
            8  => TasaIva.Ocho,
            0  => TasaIva.Cero,
            _  => null,
        };
    }

    /// <summary>
    /// These are the only boxes the IVA summary has.
    /// </summary>
    private enum TasaIva { Dieciseis, Ocho, Cero, Exento }

    // Impuestos del cobro y su causacion de IVA.
    private sealed record CobroFiscal(IReadOnlyList<ImpuestoArmado> Impuestos, CausacionIvaArmada? Causacion);
}
