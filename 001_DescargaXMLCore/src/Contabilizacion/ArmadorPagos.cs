using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Arma la póliza de un CFDI de pagos (complemento de pagos).
/// Recibido: por cada documento, cargo al proveedor, cargo al IVA (y al IEPS) acreditable pagado y abono al
/// pendiente; las retenciones se reclasifican de su cuenta pendiente a la por pagar, y el banco queda abonado.
/// Emitido: cargo al banco, abono a clientes y paso del IVA y del IEPS trasladados de no cobrado a cobrado.
/// </summary>
public static class ArmadorPagos
{
    public const string MotivoSinProveedor = "registra al proveedor en el padrón (paso 2) antes de importar";
    public const string MotivoEligaBanco = "elige el banco";
    public const string DatoDiferenciaCambiaria = "diferencia cambiaria";
    public const string MotivoDiferenciaCambiaria =
        "la factura y el pago tienen tipos de cambio distintos; registra la diferencia según tu contabilidad";
    public const string DatoDocumentoBancario = "documento bancario (EG/CH)";
    public const string MotivoNodoNoSuma =
        "los documentos pagados no suman el monto del nodo de pago: revisa que el complemento y sus documentos correspondan";
    public const string DatoRetencionEnCobro = "retenciones del cliente en el pago";
    public const string MotivoRetencionEnCobro =
        "no llevan movimiento (igual que en recibidos); si la venta ya las registró en 113, no se repiten";

    public static ResultadoArmado ArmarRecibido(
        CfdiDescargado pago, IReadOnlyList<CfdiDescargado> facturas, DatosNodoPago nodo,
        PeticionPoliza peticion, string codigoProveedor, PrecedenteCfdi precedente,
        IReadOnlyDictionary<string, string> monedaCuenta, DocumentoBancarioMuestra muestra,
        string claveCuentaCheques, Func<Guid> nuevoGuid)
    {
        ArgumentNullException.ThrowIfNull(pago);
        ArgumentNullException.ThrowIfNull(facturas);
        ArgumentNullException.ThrowIfNull(nodo);
        ArgumentNullException.ThrowIfNull(peticion);
        ArgumentNullException.ThrowIfNull(monedaCuenta);
        ArgumentNullException.ThrowIfNull(nuevoGuid);
        return Armar(new Entrada(pago, facturas, nodo, peticion, precedente, monedaCuenta, nuevoGuid, false,
            codigoProveedor, muestra, ArmadoComun.Limpia(claveCuentaCheques)));
    }

    public static ResultadoArmado ArmarEmitido(
        CfdiDescargado pago, IReadOnlyList<CfdiDescargado> facturas, DatosNodoPago nodo,
        PeticionPoliza peticion, PrecedenteCfdi precedente, IReadOnlyDictionary<string, string> monedaCuenta,
        Func<Guid> nuevoGuid)
    {
        ArgumentNullException.ThrowIfNull(pago);
        ArgumentNullException.ThrowIfNull(facturas);
        ArgumentNullException.ThrowIfNull(nodo);
        ArgumentNullException.ThrowIfNull(peticion);
        ArgumentNullException.ThrowIfNull(monedaCuenta);
        ArgumentNullException.ThrowIfNull(nuevoGuid);
        return Armar(new Entrada(pago, facturas, nodo, peticion, precedente, monedaCuenta, nuevoGuid, true,
            null, null, null));
    }

    private static ResultadoArmado Armar(Entrada e)
    {
        var pago = e.Pago;
        if (ArmadoComun.Tipo(pago) != "P")
            return ArmadoComun.Rechazar(pago,
                new ArmadoComun.Fallo($"tipo de comprobante no soportado en pagos: {ArmadoComun.Tipo(pago)}", []));
        // The request must carry only this payment's UUID, trimmed and compared without case. A
        // null entry fails.
        if (e.Peticion.Uuids.Count != 1 ||
            !string.Equals(e.Peticion.Uuids[0]?.Trim(), e.Uuid, StringComparison.OrdinalIgnoreCase))
            return ArmadoComun.Rechazar(pago,
                new ArmadoComun.Fallo("la petición de un pago lleva exactamente el UUID del complemento", []));
        // Without the V10 fiscal reading, the per-document taxes are not available to convert.
        if (!pago.LecturaFiscalV10)
            return ArmadoComun.Rechazar(pago,
                new ArmadoComun.Fallo("el complemento no se leyó con los impuestos de sus documentos",
                    [new FaltanteContabilizacion("impuestos de los documentos relacionados",
                        "hay que releer el complemento (ReprocesoFiscalV16Job)")]));

        // Checks run in a fixed order and only the first failure is returned. A payment with both
        // bad documents and no bank reports only the document problem.
        var cobro = Documentos(e);
        if (cobro.Error is not null) return ArmadoComun.Rechazar(pago, cobro.Error);
        var c = cobro.Valor!;
        var banco = ArmadoComun.BancoDe(e.Peticion, e.Precedente);
        if (banco is null)
            return ArmadoComun.Rechazar(pago,
                new ArmadoComun.Fallo(MotivoEligaBanco,
                    [new FaltanteContabilizacion("banco", "la petición no trae banco y el precedente del RFC no lo da")]));
        // FiscalDelPago and the bank document rely on the supplier code, so a received payment
        // without it stops here.
        if (!e.Emitido && e.CodigoProveedor is null)
            return ArmadoComun.Rechazar(pago,
                new ArmadoComun.Fallo(MotivoSinProveedor,
                    [new FaltanteContabilizacion("código del proveedor en CONTPAQi",
                        "el RFC del proveedor no está en Proveedores de la ct…; sin él no hay proveedor ni renglones I y V")]));

        // En recibido, una retención con cuenta pendiente necesita también su cuenta por pagar.
        if (!e.Emitido && RetencionesPendientes(c, e.Peticion) is { } sin) return ArmadoComun.Rechazar(pago, sin);
        // En emitido el traslado y el IEPS se causan en el pago: si hay IEPS, sus dos cuentas son obligatorias.
        if (e.Emitido && FaltaCuentaIeps(c, e.Peticion) is { } iepsSin) return ArmadoComun.Rechazar(pago, iepsSin);

        // The request date takes precedence over the complement's payment date; the time of day is
        // discarded.
        var fecha = (e.Peticion.Fecha ?? c.FechaPago).Date;
        var ctx = new Ctx(e, c, banco, fecha);

        var lineas = e.Emitido ? LineasEmitido(ctx) : LineasRecibido(ctx);
        // NuevoGuid is called in a fixed order: one per movement, then the tax entries, then the
        // bank document, then the entry itself. With a sequential generator, reordering these
        // steps changes which GUID each record gets.
        var movimientos = MovimientosDelPago(ctx, lineas);
        if (movimientos.Error is not null) return ArmadoComun.Rechazar(pago, movimientos.Error);

        var fiscal = e.Emitido ? FiscalDelCobro(ctx) : FiscalDelPago(ctx);
        if (fiscal.Error is not null) return ArmadoComun.Rechazar(pago, fiscal.Error);

        // Los faltantes de estas tres funciones son independientes; van todos.
        var faltantes = new List<FaltanteContabilizacion>(c.Faltantes);
        faltantes.AddRange(fiscal.Valor!.Faltantes);

        // Sólo el pago recibido arma documento bancario; lo que le falte va a los faltantes.
        DocumentoBancarioArmado? documentoBancario = null;
        if (!e.Emitido) documentoBancario = DocumentoBancario(ctx, faltantes);

        // Only the received payment carries the node association, which matches what the movements
        // get.
        var asociacion = e.Emitido
            ? []
            : new[] { new AsociacionNodoPago(ctx.Uuid, e.Nodo.NumNodoPago) };
        // Document UUIDs come first and the payment's UUID last. Duplicates are removed without
        // regard to case.
        var uuids = c.Documentos.Select(d => d.Uuid)
            .Append(ctx.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var poliza = new PolizaArmada(
            Fecha: ctx.Fecha, TipoPoliza: e.Peticion.TipoPoliza, Concepto: Concepto(ctx),
            Guid: e.NuevoGuid(), Forma: FormaPoliza.Pago, CodigoBanco: banco, Uuids: uuids,
            Movimientos: movimientos.Valor!, Impuestos: fiscal.Valor!.Impuestos,
            DevolucionesIva: fiscal.Valor!.Devoluciones, Causacion: fiscal.Valor!.Causacion,
            NodosPagoPoliza: asociacion, DocumentoBancario: documentoBancario, Faltantes: faltantes);
        // A payment always yields exactly one entry or a rejection.
        return new ResultadoArmado([poliza], []);
    }

    /// <summary>
    /// Concepto de la póliza: el de la petición o, si no lo trae, uno armado y recortado a 100 caracteres.
    /// </summary>
    private static string Concepto(Ctx x)
    {
        // A given concept is used as is, with no trimming or cutting, even when empty.
        if (x.E.Peticion.Concepto is { } dado) return dado;
        if (x.E.Emitido) return ArmadoComun.Recortar($"COBRANZA DEL DÍA {ReferenciaPago(x.E.Pago)}", 100);
        var nombre = x.E.NombreContraparte.Trim();
        // An empty counterpart name falls back to "PAGO".
        return nombre.Length > 0 ? ArmadoComun.Recortar(nombre, 100) : "PAGO";
    }

    // --- Documentos pagados ------------------------------------------------------------------------

    private static ArmadoComun.Res<Cobro> Documentos(Entrada e)
    {
        var pago = e.Pago;
        // Only relations whose origin is the payment count; other relations of the CFDI are
        // ignored.
        var relaciones = pago.Relaciones.Where(r => r.Origen == OrigenRelacion.Pago).ToList();
        if (relaciones.Count == 0)
            return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(
                "el complemento no trae documentos relacionados",
                [new FaltanteContabilizacion("documentos relacionados", "el complemento no tiene DoctoRelacionado cargado")]));

        var monedaP = Normaliza(pago.PagoMoneda);
        // "VARIAS" or an empty MonedaP means no single currency to convert from.
        if (monedaP.Length == 0 || monedaP == "VARIAS")
            return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(
                "el complemento no tiene una sola moneda de pago", [new FaltanteContabilizacion(
                    "moneda del pago", "el complemento trae varias monedas o no trae MonedaP")]));

        decimal? tcPago = 1m;
        if (monedaP != "MXN")
        {
            // Un nodo de pago tiene un solo TipoCambioP: si los documentos vienen de pagos con tipos de cambio
            // distintos no se puede armar una póliza por nodo.
            var tcs = relaciones.Select(r => r.TipoCambioPago).Distinct().ToList();
            if (tcs.Count != 1)
                return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(
                    "los documentos vienen de pagos con tipos de cambio distintos: un nodo de pago por póliza", []));
            // This check rejects a null, zero or negative rate. MXN payments skip it and keep a
            // rate of 1.
            if (tcs[0] is not > 0m)
                return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(
                    "el pago no trae TipoCambioP: no se puede pasar a pesos", [new FaltanteContabilizacion(
                        "tipo de cambio del pago", "el complemento está en moneda extranjera sin TipoCambioP")]));
            tcPago = tcs[0];
        }
        var tc = tcPago!.Value;

        var filas = new List<Fila>();
        foreach (var r in relaciones)
        {
            // The UUID is trimmed and upper-cased so that it matches the invoice index and the
            // UUID lists.
            var uuid = r.UuidRelacionado.Trim().ToUpperInvariant();
            var referencia = ArmadoComun.Recortar(uuid, 8);
            if (r.ImportePagado is not { } importe)
                return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo($"el documento {referencia} no trae su importe pagado",
                    [new FaltanteContabilizacion("importe pagado", $"el documento {referencia} no tiene ImpPagado")]));
            var monedaDr = Normaliza(r.MonedaDocumento);
            if (monedaDr.Length == 0)
                return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo($"el documento {referencia} no trae su moneda",
                    [new FaltanteContabilizacion("moneda del documento", $"el documento {referencia} no tiene MonedaDR")]));
            var otraMoneda = monedaDr != monedaP;
            if (otraMoneda && r.EquivalenciaDR is not > 0m)
                return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo($"el documento {referencia} está en otra moneda sin equivalencia",
                    [new FaltanteContabilizacion("equivalencia del documento", $"el documento {referencia} no trae EquivalenciaDR")]));
            // Every tax is validated before any conversion. One unsupported tax rejects the whole
            // payment.
            foreach (var i in r.ImpuestosDR)
            {
                var falla = Impuesto(i);
                if (falla is not null)
                    return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(falla, []));
            }
            filas.Add(new Fila(r, uuid, importe, otraMoneda, r.EquivalenciaDR));
        }

        // La suma de los documentos en la moneda del pago debe cuadrar con el monto del nodo: primero con la
        // equivalencia dividida y, si no cuadra y hay documentos en otra moneda, con la multiplicada.
        var modo = ModoEquivalencia.Division;
        // The paid documents are matched against the node amount in two ways. Division comes
        // first: a USD document of 100.00 with EquivalenciaDR 0.05 gives 100.00 / 0.05 = 2,000.00
        // in the payment currency. Multiplication is the fallback: the same document with
        // EquivalenciaDR 20 gives 100.00 × 20 = 2,000.00. Whichever mode matches is then used for
        // every amount of every document.
        if (!Cuadra(filas.Sum(f => EnMonedaPago(f.Importe, f.Eq, f.OtraMoneda, ModoEquivalencia.Division)), e.Nodo.Monto))
        {
            var multiplicado = filas.Sum(f => EnMonedaPago(f.Importe, f.Eq, f.OtraMoneda,
                ModoEquivalencia.Multiplicacion));
            // Multiplication is only tried when at least one document is in another currency. If
            // neither mode matches, the error message reports the division sum.
            if (!filas.Any(f => f.OtraMoneda) || !Cuadra(multiplicado, e.Nodo.Monto))
                return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(MotivoNodoNoSuma,
                    [new FaltanteContabilizacion("monto del nodo de pago",
                        $"los documentos suman {Redondear(filas.Sum(f => EnMonedaPago(f.Importe, f.Eq, f.OtraMoneda, ModoEquivalencia.Division)))} {monedaP} y el nodo trae {e.Nodo.Monto}")]));
            modo = ModoEquivalencia.Multiplicacion;
        }

        var facturas = IndexarFacturas(e.Facturas);
        var documentos = new List<DocumentoPagado>();
        foreach (var f in filas)
        {
            // The amount in the payment currency stays unrounded for the peso conversion and is
            // rounded only for the Me column.
            var importePago = EnMonedaPago(f.Importe, f.Eq, f.OtraMoneda, modo);
            var importeMxn = EnPesos(importePago, monedaP, tc);

            var impuestos = new List<ImpuestoDocumento>();
            foreach (var i in f.R.ImpuestosDR)
            {
                // In the multiplied path, tax amounts and bases are recomputed from ImporteDR and
                // BaseDR. Otherwise the peso amounts already read from the complement are used,
                // and a null ImporteMxn there rejects the whole payment.
                var aEquiparar = modo == ModoEquivalencia.Multiplicacion && f.OtraMoneda;
                var importePesos = aEquiparar
                    ? EnPesos(EnMonedaPago(i.ImporteDR, f.Eq, true, modo), monedaP, tc)
                    : i.ImporteMxn;
                if (importePesos is null)
                    return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo(
                        "sin tipo de cambio: no se puede pasar a pesos", [new FaltanteContabilizacion(
                            "tipo de cambio del pago", "un impuesto del documento no se pudo convertir")]));
                // En la ruta multiplicada la base sale de BaseDR; en la otra se toma la que ya viene en pesos.
                var basePesos = !aEquiparar ? i.BaseMxn ?? 0m :
                    i.BaseDR is { } bDr ? EnPesos(EnMonedaPago(bDr, f.Eq, true, modo), monedaP, tc) : 0m;
                impuestos.Add(new ImpuestoDocumento(i.Tipo, i.Impuesto, i.TipoFactor,
                    i.TasaOCuota is { } t ? Math.Round(t * 100m, 2, MidpointRounding.AwayFromZero) : 0m,
                    basePesos, importePesos.Value, Redondear(EnMonedaPago(i.ImporteDR, f.Eq, f.OtraMoneda,
                        modo))));
            }

            // A document whose invoice is not loaded keeps a null invoice. It gets no series or
            // folio, and its reference is built from the UUID.
            facturas.TryGetValue(f.Uuid, out var factura);
            documentos.Add(new ArmadorPagos.DocumentoPagado(
                Uuid: f.Uuid, Factura: factura, Referencia: ReferenciaFactura(factura, f.Uuid),
                Serie: factura?.Serie is { } s ? ArmadoComun.Limpia(s) : null,
                Folio: factura?.Folio is { } fo ? ArmadoComun.Limpia(fo) : null,
                Mxn: importeMxn, Me: Redondear(importePago), Impuestos: impuestos));
        }

        // If the payment has no date, the first related document that has one is used.
        var fecha = pago.FechaPago ?? relaciones.Select(r => r.FechaPago).FirstOrDefault(x => x.HasValue);
        if (fecha is null)
            return ArmadoComun.Res<Cobro>.Mal(new ArmadoComun.Fallo("el complemento no trae fecha de pago",
                [new FaltanteContabilizacion("fecha de pago", "el complemento no tiene FechaPago")]));

        var faltantes = new List<FaltanteContabilizacion>();
        // Si el tipo de cambio de una factura difiere del del pago, se avisa sin detener la póliza.
        if (documentos.Any(d => d.Factura is { } fac && TipoCambioFactura(fac) is { } tcFac && tcFac != tc))
            faltantes.Add(new FaltanteContabilizacion(DatoDiferenciaCambiaria, MotivoDiferenciaCambiaria));
        foreach (var d in documentos.Where(d => d.Factura is null))
            faltantes.Add(new FaltanteContabilizacion("factura relacionada",
                $"el documento {ArmadoComun.Recortar(d.Uuid, 8)} no está en la base: su serie y folio no salen y la referencia lleva el UUID"));

        // Las retenciones en el pago de una factura emitida no llevan movimiento en esta póliza; el faltante
        // avisa para que no se repitan si la venta ya las registró.
        if (e.Emitido && documentos.Any(d => d.Impuestos.Any(i => i.Tipo == TipoImpuesto.Retencion)))
            faltantes.Add(new FaltanteContabilizacion(DatoRetencionEnCobro, MotivoRetencionEnCobro));

        return ArmadoComun.Res<Cobro>.Ok(new Cobro(monedaP, tc, fecha.Value, documentos, faltantes));
    }

    /// <summary>Motivo por el que un impuesto del documento no se puede armar en pagos, o null si sí se puede.</summary>
    private static string? Impuesto(CfdiImpuestoDR i) => i.Tipo switch
    {
        TipoImpuesto.Traslado when i.Impuesto == "001" => "traslado de ISR no soportado en el armado de pagos",
        TipoImpuesto.Traslado when i.Impuesto == "002" && i.TipoFactor == "Cuota" =>
            "IVA en cuota no soportado en el armado de pagos",
        TipoImpuesto.Traslado when i.Impuesto is not "001" and not "002" and not "003" =>
            "traslado no soportado en el armado de pagos",
        TipoImpuesto.Traslado => null,
        _ when i.Impuesto is not "001" and not "002" => "retención de IEPS no soportada en el armado de pagos",
        _ => null,
    };

    // --- Líneas ------------------------------------------------------------------------------------

    private static List<Linea> LineasRecibido(Ctx x)
    {
        var lineas = new List<Linea>();
        // IEPS lines are only written when both IEPS accounts are configured. Without them the
        // IEPS amount gets no movement and no failure is raised.
        var ieps = ArmadoComun.Codigo(x.E.Peticion, PapelContable.IepsAcreditablePagado) is not null &&
                   ArmadoComun.Codigo(x.E.Peticion, PapelContable.IepsAcreditablePendiente) is not null;
        foreach (var d in x.C.Documentos)
        {
            var ctx = new[] { d.Uuid, x.Uuid };
            var iva = IvaMxn(d);
            var ivaMe = IvaMe(d);
            lineas.Add(new Linea(PapelContable.Proveedor, Cargo: true, d.Mxn, d.Me, ctx, d.Referencia));
            lineas.Add(new Linea(PapelContable.IvaAcreditablePagado, Cargo: true, iva, ivaMe, ctx, d.Referencia));
            lineas.Add(new Linea(PapelContable.IvaAcreditablePendiente, Cargo: false, iva, ivaMe, ctx, d.Referencia));
            if (ieps)
            {
                lineas.Add(new Linea(PapelContable.IepsAcreditablePagado, Cargo: true,
                    IepsMxn(d), IepsMe(d), ctx, d.Referencia));
                lineas.Add(new Linea(PapelContable.IepsAcreditablePendiente, Cargo: false,
                    IepsMxn(d), IepsMe(d), ctx, d.Referencia));
            }
            // Reclasificación de las retenciones; se omiten los pares sin cuenta pendiente configurada.
            foreach (var ret in d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Retencion))
            {
                var (pendiente, porPagar) = PapelesReclase(ret.Impuesto);
                // A retention without a pending account gets no reclassification. The matching
                // payable account was already required in Armar whenever the pending one exists.
                if (ArmadoComun.Codigo(x.E.Peticion, pendiente) is null) continue;
                lineas.Add(new Linea(pendiente, Cargo: true, ret.ImporteMxn, ret.ImporteMe, ctx, d.Referencia));
                lineas.Add(new Linea(porPagar, Cargo: false, ret.ImporteMxn, ret.ImporteMe, ctx, d.Referencia));
            }
        }

        var uuids = x.C.Documentos.Select(d => d.Uuid)
            .Append(x.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A single document lends its reference to the bank line; several use a fixed text.
        var referencia = x.C.Documentos.Count == 1 ? x.C.Documentos[0].Referencia : "FACTURAS VARIAS";
        // The bank credit is the sum of the already-rounded document amounts, so it equals the
        // supplier debits. Every other line is paired with a mirror line of the same amount.
        lineas.Add(new Linea(PapelContable.Banco, Cargo: false,
            x.C.Documentos.Sum(d => d.Mxn), x.C.Documentos.Sum(d => d.Me), uuids, referencia));
        return lineas;
    }

    private static List<Linea> LineasEmitido(Ctx x)
    {
        var lineas = new List<Linea>();
        var uuids = new[] { x.Uuid }.Concat(x.C.Documentos.Select(d => d.Uuid))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var pago = ReferenciaPago(x.E.Pago);
        // El banco va primero —monto del nodo en pesos— y cada factura baja de Clientes su importe en pesos
        // con su porción de IVA.
        lineas.Add(new Linea(PapelContable.Banco, Cargo: true,
            x.C.Documentos.Sum(d => d.Mxn), x.C.Documentos.Sum(d => d.Me), uuids, pago));
        foreach (var d in x.C.Documentos)
        {
            var iva = IvaMxn(d);
            var ivaMe = IvaMe(d);
            lineas.Add(new Linea(PapelContable.Cliente, Cargo: false, d.Mxn, d.Me, uuids, pago));
            lineas.Add(new Linea(PapelContable.IvaTrasladadoNoCobrado, Cargo: true, iva, ivaMe, uuids, pago));
            lineas.Add(new Linea(PapelContable.IvaTrasladadoCobrado, Cargo: false, iva, ivaMe, uuids, pago));
            var ieps = IepsMxn(d);
            var iepsMe = IepsMe(d);
            lineas.Add(new Linea(PapelContable.IepsTrasladadoNoCobrado, Cargo: true, ieps, iepsMe, uuids, pago));
            lineas.Add(new Linea(PapelContable.IepsTrasladadoCobrado, Cargo: false, ieps, iepsMe, uuids, pago));
        }
        return lineas;
    }

    /// <summary>Arma los movimientos de las líneas con importe y comprueba que cargos y abonos cuadren.</summary>
    private static ArmadoComun.Res<List<MovimientoArmado>> MovimientosDelPago(
        Ctx x, IReadOnlyList<Linea> lineas)
    {
        var cliente = ArmadoComun.Recortar(x.E.NombreContraparte.Trim(), 100);
        // En el pago emitido los movimientos no llevan asociación de nodo.
        var nodo = x.E.Emitido ? Array.Empty<AsociacionNodoPago>()
            : [new AsociacionNodoPago(x.Uuid, x.E.Nodo.NumNodoPago)];
        var movimientos = new List<MovimientoArmado>();
        // Lines with a zero peso amount are dropped before the account lookup. A missing account
        // only rejects the payment when its role actually carries an amount.
        foreach (var l in lineas.Where(l => l.Mxn != 0m))
        {
            // The bank line takes the bank chosen for the entry, never a role account from the
            // request.
            var codigo = l.Papel == PapelContable.Banco
                ? x.Banco
                : ArmadoComun.Codigo(x.E.Peticion, l.Papel);
            if (codigo is null)
            {
                var papel = $"cuenta de {ArmadoComun.NombrePapel(l.Papel)}";
                return ArmadoComun.Res<List<MovimientoArmado>>.Mal(new ArmadoComun.Fallo(
                    $"falta la {papel}",
                    [new FaltanteContabilizacion(papel, $"la petición no la trae y el pago tiene importe en ese papel; no se supone")]));
            }
            movimientos.Add(new MovimientoArmado(
                Papel: l.Papel, CodigoCuenta: codigo, Cargo: l.Cargo,
                Importe: l.Mxn, ImporteME: MeDeCuenta(codigo, l.Me, x),
                Referencia: l.Referencia, Concepto: cliente, Segmento: null,
                Guid: x.E.NuevoGuid(), FechaAplicacion: x.Fecha, UuidsAsociados: l.Uuids, NodosPago: nodo));
        }
        var debe = movimientos.Where(m => m.Cargo).Sum(m => m.Importe);
        var haber = movimientos.Where(m => !m.Cargo).Sum(m => m.Importe);
        // Debits and credits must match exactly, with no one-cent tolerance.
        if (debe != haber)
            return ArmadoComun.Res<List<MovimientoArmado>>.Mal(new ArmadoComun.Fallo(
                "la póliza no cuadra: el desglose del CFDI no suma su total (¿hay descuento sin conceptos cargados?)", []));
        return ArmadoComun.Res<List<MovimientoArmado>>.Ok(movimientos);
    }

    /// <summary>Importe en divisa del renglón: el de la moneda del pago, sólo si la cuenta maneja esa moneda.</summary>
    private static decimal MeDeCuenta(string codigo, decimal me, Ctx x)
    {
        // Foreign-currency amounts go only to accounts mapped to exactly the payment currency. MXN
        // payments and unmapped accounts get 0.
        if (x.C.MonedaP == "MXN") return 0m;
        if (!x.E.MonedaCuenta.TryGetValue(codigo, out var moneda) || moneda is null) return 0m;
        return moneda.Trim().ToUpperInvariant() != x.C.MonedaP ? 0m : me;
    }

    // --- Fiscal ------------------------------------------------------------------------------------

    /// <summary>Impuestos y devoluciones de un pago recibido, con el IVA trasladado pagado.</summary>
    private static ArmadoComun.Res<Fiscal> FiscalDelPago(Ctx x)
    {
        var impuestos = new List<ImpuestoArmado>();
        var devoluciones = new List<DevolucionIvaArmada>();
        var faltantes = new List<FaltanteContabilizacion>();
        var prov = x.E.CodigoProveedor; // Armar ya rechazó el recibido sin proveedor

        foreach (var d in x.C.Documentos)
        {
            var traslados = d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "002").ToList();
            var baseIva = traslados.Sum(i => i.BaseMxn);
            Guid? padre = null;
            foreach (var i in traslados)
            {
                if (ArmadoComun.ConceptoDeIva(i.TipoFactor, i.Tasa) is not (var conceptoD5, var conceptoD4))
                    return ArmadoComun.Res<Fiscal>.Mal(new ArmadoComun.Fallo(
                        $"la tasa de IVA {i.Tasa} % no tiene concepto DIOT",
                        [new FaltanteContabilizacion("concepto de IVA", $"la tasa {i.Tasa} % no está en la tabla de D5")]));
                var identificador = x.E.NuevoGuid();
                // Every retention of the document points to the first IVA transfer entry as its
                // parent. A document with no IVA transfer leaves retentions with a null parent.
                padre ??= identificador;
                impuestos.Add(ImpuestoDePago(x, d, prov, impuesto: 2, tipoMovimiento: 1,
                    tipoFactor: FactorDe(i.TipoFactor), tasa: i.Tasa, baseMxn: i.BaseMxn, importe: i.ImporteMxn,
                    guid: identificador, padre: null, concepto: conceptoD5, subconcepto: conceptoD4,
                    deducible: 1, ietu: i.BaseMxn));
            }
            foreach (var i in d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "003"))
                impuestos.Add(ImpuestoDePago(x, d, prov, impuesto: 3, tipoMovimiento: 1,
                    tipoFactor: FactorDe(i.TipoFactor), tasa: i.Tasa, baseMxn: i.BaseMxn, importe: i.ImporteMxn,
                    guid: x.E.NuevoGuid(), padre: null, concepto: "0", subconcepto: "0", deducible: 0,
                    ietu: 0m));
            var retenciones = d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Retencion).ToList();
            // La tasa de una retención se calcula sobre la base del IVA trasladado del documento.
            if (retenciones.Count > 0 && baseIva == 0m)
                faltantes.Add(new FaltanteContabilizacion("tasa de retención",
                    $"la base del IVA trasladado del documento {ArmadoComun.Recortar(d.Uuid, 8)} es cero; la tasa de la retención queda en cero"));
            foreach (var i in retenciones)
            {
                // The rate is the retained amount over the IVA base, four decimals: 106.67 over
                // 1,000.00 gives 10.6670. A zero base yields 0 and the warning above.
                var tasa = baseIva == 0m ? 0m : Math.Round(i.ImporteMxn / baseIva * 100m, 4, MidpointRounding.AwayFromZero);
                impuestos.Add(ImpuestoDePago(x, d, prov, impuesto: i.Impuesto == "002" ? 2 : 1, tipoMovimiento: 2,
                    tipoFactor: 1, tasa: tasa, baseMxn: baseIva, importe: i.ImporteMxn,
                    guid: x.E.NuevoGuid(), padre: padre, concepto: "0", subconcepto: "0",
                    deducible: 0, ietu: 0m));
            }
            // The skip comes after the retentions on purpose. A document without IVA transfers
            // still gets its retention entries but no refund record.
            if (traslados.Count == 0) continue;
            // La tasa de la devolución es la del traslado no exento de mayor importe.
            var sumaIva = traslados.Sum(i => i.ImporteMxn);
            // The refund rate comes from the non-exempt transfer with the largest peso amount. On
            // ties the first one in document order wins. If every transfer is exempt the rate is 0
            // and Exento is true.
            var tasaMayor = traslados.Where(i => i.TipoFactor != "Exento").OrderByDescending(i => i.ImporteMxn).FirstOrDefault();
            var retenidoIva = d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "003").Sum(i => i.ImporteMxn);
            devoluciones.Add(new DevolucionIvaArmada(
                CodigoProveedor: prov, ImpTotal: baseIva + sumaIva, PorIva: tasaMayor?.Tasa ?? 0m,
                ImpBase: baseIva, ImpIva: sumaIva, CausaIva: true,
                ExentoIva: traslados.All(i => i.TipoFactor == "Exento"),
                Serie: d.Serie, Folio: d.Folio,
                Referencia: d.Referencia, Uuid: d.Uuid,
                OtrosImptos: 0m, ImpSinRet: baseIva + sumaIva,
                IvaRetenido: RetenidoMxn(d, "002"), IsrRetenido: RetenidoMxn(d, "001"),
                GranTotal: d.Mxn, Ejercicio: x.Fecha.Year, Periodo: x.Fecha.Month, CodigoCuenta: x.Banco,
                IvaPagNoAcred: 0m, Rfc: (d.Factura?.RfcEmisor ?? x.E.Pago.RfcEmisor).Trim(),
                Ieps: retenidoIva, IetuDeducible: baseIva));
        }
        return ArmadoComun.Res<Fiscal>.Ok(new Fiscal(impuestos, devoluciones, null, faltantes));
    }

    /// <summary>
    /// Impuestos y causación de IVA de clientes de un pago emitido, con el IVA trasladado acumulado por tasa.
    /// </summary>
    private static ArmadoComun.Res<Fiscal> FiscalDelCobro(Ctx x)
    {
        var impuestos = new List<ImpuestoArmado>();
        var porTasa = new Dictionary<string, (decimal Posterior, decimal Iva)>();
        var haceIva = false;
        foreach (var d in x.C.Documentos)
        foreach (var i in d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "002"))
        {
            // Exento is checked before the rate, so an exempt tax goes to "exento" whatever its
            // rate is. Decimal equality makes 16.00 match 16.
            if (Casilla(i.TipoFactor, i.Tasa) is not { } casilla)
                return ArmadoComun.Res<Fiscal>.Mal(new ArmadoComun.Fallo(
                    $"la tasa de IVA {i.Tasa} % no tiene casilla en la causación de IVA",
                    [new FaltanteContabilizacion("tasa de IVA", $"la tasa {i.Tasa} % no está en la causación de IVA de clientes (16, 8, 0 o exento)")]));
            haceIva = true;
            var acumulado = porTasa.GetValueOrDefault(casilla);
            // Amounts are accumulated per box. For example, a base of 1,000.00 at 16 with IVA
            // 160.00 gives TotTasa16 1,160.00, BaseTasa16 1,000.00 and IvaTasa16 160.00.
            porTasa[casilla] = (acumulado.Posterior + i.BaseMxn, acumulado.Iva + i.ImporteMxn);
            impuestos.Add(ImpuestoDeCobro(x, d, i, x.E.NuevoGuid()));
        }
        CausacionIvaArmada? causacion = null;
        // The VAT accrual is only built when at least one IVA transfer exists; otherwise it stays
        // null.
        if (haceIva)
        {
            var a16 = porTasa.GetValueOrDefault("16"); var a8 = porTasa.GetValueOrDefault("8");
            var a0 = porTasa.GetValueOrDefault("0"); var ae = porTasa.GetValueOrDefault("exento");
            causacion = new CausacionIvaArmada(
                Ejercicio: x.Fecha.Year, Periodo: x.Fecha.Month,
                TotTasa16: a16.Posterior + a16.Iva, BaseTasa16: a16.Posterior, IvaTasa16: a16.Iva,
                TotTasa8: a8.Posterior + a8.Iva, BaseTasa8: a8.Posterior, IvaTasa8: a8.Iva,
                TotTasa0: a0.Posterior + a0.Iva, BaseTasa0: a0.Posterior,
                TotTasaExento: ae.Posterior + ae.Iva, BaseTasaExento: ae.Posterior);
        }
        return ArmadoComun.Res<Fiscal>.Ok(new Fiscal(impuestos, [], causacion, []));
    }

    /// <summary>Casilla de la causación de IVA de clientes: la tasa, o «exento» si el impuesto es Exento.</summary>
    private static string? Casilla(string tipoFactor, decimal tasa) => tipoFactor == "Exento"
        ? "exento"
        : tasa switch { 0m => "0", 8m => "8", 16m => "16", _ => null };

    /// <summary>
    /// Documento bancario (EG) del pago recibido, con los datos de la muestra de la cuenta, la clave de la
    /// cuenta de cheques y la cuenta beneficiaria; si falta alguno, lo anota en los faltantes y no se arma.
    /// </summary>
    private static DocumentoBancarioArmado? DocumentoBancario(Ctx x, List<FaltanteContabilizacion> faltantes)
    {
        // Prerequisites are checked in order and only the first missing one is reported. Any miss
        // means no bank document, but the entry is still built.
        if (x.E.Muestra is not { } muestra)
        {
            faltantes.Add(new FaltanteContabilizacion(DatoDocumentoBancario,
                "no hay documento de Bancos en Egresos ni Cheques de la cuenta; sin él no salen IdDocumentoDe, TipoDocumento ni Origen"));
            return null;
        }
        // The sample document's type is compared without regard to case.
        if (!string.Equals(muestra.Tipo, "EG", StringComparison.OrdinalIgnoreCase))
        {
            faltantes.Add(new FaltanteContabilizacion(DatoDocumentoBancario,
                $"el documento de muestra de la cuenta es {muestra.Tipo}, no una transferencia (EG)"));
            return null;
        }
        if (x.E.ClaveCuentaCheques is not { } clave)
        {
            faltantes.Add(new FaltanteContabilizacion(DatoDocumentoBancario,
                "no hay clave de la cuenta de cheques del banco (CuentasCheques.Codigo); sin ella no sale ClaveCuentaCheques"));
            return null;
        }
        var beneficiario = x.E.Nodo.CtaBeneficiario?.Trim();
        if (string.IsNullOrEmpty(beneficiario))
        {
            faltantes.Add(new FaltanteContabilizacion(DatoDocumentoBancario,
                "el complemento no trae la cuenta beneficiaria (CtaBeneficiario); sin ella no hay CuentaDestino"));
            return null;
        }
        return new DocumentoBancarioArmado(
            "EG", muestra.IdDocumentoDe, muestra.TipoDocumento, "0", x.C.FechaPago, x.E.CodigoProveedor,
            x.E.NombreContraparte.Trim(), clave, x.C.MonedaP, x.E.Nodo.Monto, null, muestra.Origen,
            null, beneficiario, x.E.NuevoGuid(), x.C.TipoCambioP, x.Uuid, x.E.Nodo.NumNodoPago);
    }

    /// <summary>Partida de impuesto de un documento de un pago recibido, con sus campos fijos.</summary>
    private static ImpuestoArmado ImpuestoDePago(Ctx x, ArmadorPagos.DocumentoPagado d, string? proveedor,
        int impuesto, int tipoMovimiento, int tipoFactor, decimal tasa, decimal baseMxn, decimal importe,
        Guid guid, Guid? padre, string concepto, string subconcepto, int deducible, decimal ietu) => new(
            CodigoPersona: proveedor, Ejercicio: x.Fecha.Year, Periodo: x.Fecha.Month, CodigoCuenta: x.Banco,
            AplicaImpuesto: true, Serie: d.Serie, Folio: d.Folio, Referencia: d.Referencia, Uuid: d.Uuid,
            Origen: 2, Computable: true, TipoMovimiento: tipoMovimiento, TipoFactor: tipoFactor,
            Impuesto: impuesto, ObjetoImpuesto: 0, NombreImpLocal: null, TasaOCuota: tasa, ImpBase: baseMxn,
            ImpImpuesto: importe, ImpTotal: importe, Desglosado: true, IvaNoAcred: 0m, AcumulaIetu: 0m,
            IetuDeducible: ietu, GuidMov: guid, GuidMovPadre: padre,
            ConceptoIva: concepto, SubconceptoIva: subconcepto, ClasificadorIva: "0",
            ProporcionDiot: 100m, DeducibleDiot: deducible);

    /// <summary>Partida de IVA trasladado de un documento de un pago emitido.</summary>
    private static ImpuestoArmado ImpuestoDeCobro(Ctx x, ArmadorPagos.DocumentoPagado d, ImpuestoDocumento t,
        Guid guid) => new(
            CodigoPersona: null, Ejercicio: x.Fecha.Year, Periodo: x.Fecha.Month, CodigoCuenta: null,
            AplicaImpuesto: true, Serie: d.Serie, Folio: d.Folio, Referencia: d.Referencia, Uuid: d.Uuid,
            Origen: 1, Computable: true, TipoMovimiento: 1, TipoFactor: FactorDe(t.TipoFactor),
            Impuesto: 2, ObjetoImpuesto: 2, NombreImpLocal: null, TasaOCuota: t.Tasa,
            ImpBase: t.BaseMxn, ImpImpuesto: t.ImporteMxn, ImpTotal: t.BaseMxn + t.ImporteMxn,
            Desglosado: false, IvaNoAcred: 0m, AcumulaIetu: t.BaseMxn, IetuDeducible: 0m,
            GuidMov: guid, GuidMovPadre: null, ConceptoIva: "0", SubconceptoIva: "0",
            ClasificadorIva: "0", ProporcionDiot: 100m, DeducibleDiot: 0);

    /// <summary>
    /// Papeles para reclasificar en el pago la pasiva de una retención: la «pendiente» es la retenida en la
    /// factura y se baja a su clasificador (a pagar).
    /// </summary>
    private static (PapelContable Pendiente, PapelContable PorPagar) PapelesReclase(string impuesto) => impuesto switch
    {
        "002" => (PapelContable.IvaRetenidoPendiente, PapelContable.IvaRetenidoPorPagar),
        _ => (PapelContable.IsrRetenidoPendiente, PapelContable.IsrRetenidoPorPagar),
    };

    /// <summary>Falla si una retención del pago tiene cuenta pendiente pero no su cuenta por pagar.</summary>
    private static ArmadoComun.Fallo? RetencionesPendientes(Cobro c, PeticionPoliza p)
    {
        // IVA retentions are checked before ISR; only the first missing payable account is
        // reported.
        foreach (var impuesto in new[] { "002", "001" })
        {
            var hay = c.Documentos.Any(d => d.Impuestos.Any(i => i.Tipo == TipoImpuesto.Retencion && i.Impuesto == impuesto));
            if (!hay) continue;
            var (pendiente, porPagar) = PapelesReclase(impuesto);
            if (ArmadoComun.Codigo(p, pendiente) is null) continue; // sin pasivo: no se reclasifica
            if (ArmadoComun.Codigo(p, porPagar) is null)
            {
                var papel = $"cuenta de {ArmadoComun.NombrePapel(porPagar)}";
                return new ArmadoComun.Fallo($"falta la {papel}",
                    [new FaltanteContabilizacion(papel, $"la cuenta de {ArmadoComun.NombrePapel(pendiente)} reclasifica la retención hacia {ArmadoComun.NombrePapel(porPagar)}; no se supone")]);
            }
        }
        return null;
    }

    private static Dictionary<string, CfdiDescargado> IndexarFacturas(IEnumerable<CfdiDescargado> facturas)
    {
        var por = new Dictionary<string, CfdiDescargado>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed and compared without case. If an invoice appears twice, the first one
        // is kept.
        foreach (var f in facturas) por.TryAdd(f.Uuid.Trim(), f);
        return por;
    }

    /// <summary>Serie+folio de la factura para la referencia; si la factura no está en la base, el UUID recortado.</summary>
    private static string ReferenciaFactura(CfdiDescargado? factura, string uuid) =>
        factura is not null ? ArmadoComun.ReferenciaDe(factura) : ArmadoComun.Recortar(uuid, 8);

    private static string ReferenciaPago(CfdiDescargado pago)
    {
        var numero = $"{pago.Serie?.Trim()}{pago.Folio?.Trim()}";
        // Series and folio are joined without a separator. Without them, the shortened UUID is
        // used, and the whole text is cut to 30.
        return ArmadoComun.Recortar(numero.Length > 0 ? $"REP {numero}" : $"REP {ArmadoComun.Recortar(pago.Uuid.Trim(), 8)}", 30);
    }

    private static decimal? TipoCambioFactura(CfdiDescargado factura) =>
        ArmadoComun.MonedaDe(factura) == "MXN" ? 1m : factura.TipoCambio;
    private static string Normaliza(string? moneda) => (moneda ?? "").Trim().ToUpperInvariant();

    /// <summary>Redondea a dos decimales; la suma de los documentos cuadra con tolerancia de un centavo.</summary>
    private static decimal Redondear(decimal importe) => Math.Round(importe, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The tolerance is inclusive: a difference of exactly 0.01 still counts as matching.
    /// </summary>
    private static bool Cuadra(decimal suma, decimal monto) => Math.Abs(suma - monto) <= 0.01m;

    /// <summary>
    /// Un importe del documento expresado en la moneda del pago: dividido entre la equivalencia o, en la ruta
    /// multiplicada, multiplicado por ella si el documento está en otra moneda.
    /// </summary>
    private static decimal EnMonedaPago(decimal importe, decimal? eq, bool otraMoneda, ModoEquivalencia modo) =>
        modo == ModoEquivalencia.Multiplicacion
            ? (otraMoneda ? importe * (eq ?? 1m) : importe)
            : importe / (eq is > 0m ? eq.Value : 1m);

    /// <summary>Lleva un importe expresado en la moneda del pago a pesos, con el TC del pago.</summary>
    private static decimal EnPesos(decimal enMonedaPago, string monedaP, decimal tcPago) =>
        Redondear(monedaP == "MXN" ? enMonedaPago : enMonedaPago * tcPago);

    /// <summary>Suma el IVA trasladado (002) de un documento en pesos.</summary>
    private static decimal IvaMxn(ArmadorPagos.DocumentoPagado d) =>
        d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "002").Sum(i => i.ImporteMxn);

    /// <summary>El mismo IVA trasladado del documento en la moneda del pago.</summary>
    private static decimal IvaMe(ArmadorPagos.DocumentoPagado d) =>
        d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "002").Sum(i => i.ImporteMe);

    /// <summary>El IEPS trasladado (003) del documento en pesos.</summary>
    private static decimal IepsMxn(ArmadorPagos.DocumentoPagado d) =>
        d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "003").Sum(i => i.ImporteMxn);

    private static decimal IepsMe(ArmadorPagos.DocumentoPagado d) =>
        d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Traslado && i.Impuesto == "003").Sum(i => i.ImporteMe);

    /// <summary>El IEPS trasladado del cobrado se causa en el pago: sus dos cuentas son obligatorias si lo hay.</summary>
    private static ArmadoComun.Fallo? FaltaCuentaIeps(Cobro c, PeticionPoliza p)
    {
        // Both IEPS accounts are required only when some document has a non-zero IEPS amount in
        // pesos.
        var hay = c.Documentos.Any(d => IepsMxn(d) != 0m);
        if (!hay) return null;
        if (ArmadoComun.Codigo(p, PapelContable.IepsTrasladadoNoCobrado) is not null &&
            ArmadoComun.Codigo(p, PapelContable.IepsTrasladadoCobrado) is not null) return null;
        return new ArmadoComun.Fallo("falta la cuenta de IEPS trasladado",
            [new FaltanteContabilizacion("cuenta de IEPS trasladado",
                "la cuenta de IEPS trasladado no está en el historial del RFC ni en la petición; no se supone")]);
    }

    /// <summary>Importe retenido de un impuesto dado en un documento, en pesos.</summary>
    private static decimal RetenidoMxn(ArmadorPagos.DocumentoPagado d, string impuesto) =>
        d.Impuestos.Where(i => i.Tipo == TipoImpuesto.Retencion && i.Impuesto == impuesto).Sum(i => i.ImporteMxn);

    private static int FactorDe(string tipoFactor) => tipoFactor switch
    {
        "Exento" => 3, "Cuota" => 2, _ => 1,
    };

    // --- Estructuras intermedias --------------------------------------------------

    /// <summary>Cómo pasa cada documento a la moneda del pago y, de ahí, a pesos.</summary>
    private enum ModoEquivalencia { Division, Multiplicacion }

    private sealed record Entrada(CfdiDescargado Pago, IReadOnlyList<CfdiDescargado> Facturas,
        DatosNodoPago Nodo, PeticionPoliza Peticion, PrecedenteCfdi? Precedente,
        IReadOnlyDictionary<string, string> MonedaCuenta, Func<Guid> NuevoGuid,
        bool Emitido, string? CodigoProveedor, DocumentoBancarioMuestra? Muestra, string? ClaveCuentaCheques)
    {
        /// <summary>
        /// The payment UUID is trimmed but not upper-cased, so comparisons against it must ignore
        /// case.
        /// </summary>
        public string Uuid => Pago.Uuid.Trim();
        /// <summary>
        /// The counterpart is the receiver on emitted payments and the issuer on received ones. A
        /// null name becomes empty.
        /// </summary>
        public string NombreContraparte => (Emitido ? Pago.NombreReceptor : Pago.NombreEmisor) ?? "";
    }

    /// <summary>Un documento relacionado con su importe pagado, si está en otra moneda y su equivalencia.</summary>
    private sealed record Fila(CfdiRelacion R, string Uuid, decimal Importe, bool OtraMoneda, decimal? Eq);

    private sealed record DocumentoPagado(string Uuid, CfdiDescargado? Factura, string Referencia,
        string? Serie, string? Folio, decimal Mxn, decimal Me, IReadOnlyList<ImpuestoDocumento> Impuestos);

    private sealed record ImpuestoDocumento(
        TipoImpuesto Tipo, string Impuesto, string TipoFactor, decimal Tasa,
        decimal BaseMxn, decimal ImporteMxn, decimal ImporteMe);

    private sealed record Cobro(string MonedaP, decimal TipoCambioP, DateTime FechaPago,
        IReadOnlyList<DocumentoPagado> Documentos, IReadOnlyList<FaltanteContabilizacion> Faltantes);

    private sealed record Ctx(Entrada E, Cobro C, string Banco, DateTime Fecha)
    {
        public string Uuid => E.Uuid;
    }

    /// <summary>Un papel con su cargo o abono y sus importes en pesos y en la moneda del pago.</summary>
    private sealed record Linea(PapelContable Papel, bool Cargo, decimal Mxn, decimal Me,
        IReadOnlyList<string> Uuids, string Referencia);

    private sealed record Fiscal(IReadOnlyList<ImpuestoArmado> Impuestos,
        IReadOnlyList<DevolucionIvaArmada> Devoluciones, CausacionIvaArmada? Causacion,
        IReadOnlyList<FaltanteContabilizacion> Faltantes);
}
