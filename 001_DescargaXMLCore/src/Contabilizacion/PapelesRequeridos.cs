/*
 * For each downloaded CFDI, works out which accounting papers are required and which are optional,
 * based on the voucher type, the chosen policy form and whether the company issued it. Calcular
 * compares the issuer RFC with the company RFC, then hands off to one builder per type. For income
 * and expense, comprobante-level taxes are summed and an implied local-tax amount is derived from
 * the totals. Those amounts then decide which tax papers the per-direction switches add. Payments
 * look at the taxes of their payment relations instead, and payroll depends only on the form.
 */
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

// Por cada CFDI decide qué papeles contables le corresponden y devuelve, de un golpe, los
// obligatorios y los opcionales. Vacío de salida por defecto: si no se sabe qué papel le
// corresponde a un CFDI, no se inventa.
public static class PapelesRequeridos
{
    /// <summary>
    /// A single shared instance returned for every unknown case, so callers get two empty arrays
    /// rather than null.
    /// </summary>
    private static readonly PapelesCfdi Vacio = new(Array.Empty<PapelContable>(), Array.Empty<PapelContable>());

    /// <summary>
    /// Throws only for a null cfdi; a null rfcEmpresa or issuer RFC is normalized to an empty
    /// string, so two null RFCs still count as issued.
    /// </summary>
    public static PapelesCfdi Calcular(CfdiDescargado cfdi, FormaPoliza? forma, string rfcEmpresa)
    {
        ArgumentNullException.ThrowIfNull(cfdi);
        // Case and surrounding spaces are ignored, so " abc123 " and "ABC123" match and the CFDI
        // counts as issued by the company.
        var emitido = Norm(cfdi.RfcEmisor) == Norm(rfcEmpresa);

        // Any type string other than the four listed, including null, yields the empty result;
        // payroll ignores the direction entirely.
        return ArmadoComun.Tipo(cfdi) switch
        {
            "I" or "E" => IngresoEgreso(cfdi, forma, emitido),
            "P" => Pagos(cfdi, emitido),
            "N" => Nomina(forma),
            _ => Vacio,
        };
    }

    /// <summary>
    /// Only a zero amount skips a tax paper, so a negative sum still adds it.
    /// </summary>
    private static PapelesCfdi IngresoEgreso(CfdiDescargado cfdi, FormaPoliza? forma, bool emitido)
    {
        // Only comprobante-level taxes are summed here; payment-level entries are ignored.
        var iva = Suma(cfdi, TipoImpuesto.Traslado, "002");
        var ieps = Suma(cfdi, TipoImpuesto.Traslado, "003");
        var retIva = Suma(cfdi, TipoImpuesto.Retencion, "002");
        var retIsr = Suma(cfdi, TipoImpuesto.Retencion, "001");
        // Los descuentos de los conceptos ya se restaron del Total: se suman de vuelta para que
        // la diferencia no se confunda con impuestos locales.
        var descuentosAIeps = cfdi.Conceptos.Sum(c => c.Descuento ?? 0m);
        // Total minus subtotal minus transferred taxes plus retentions plus discounts should be
        // zero when no local taxes exist. Example: subtotal 1000, discount 100, IVA 144, total
        // 1044 gives 1044-1000-144+100 = 0, so no local taxes. A total of 1064 gives 20 and flags
        // them. Differences of 0.01 or less, and any negative difference, are ignored.
        var locales = cfdi.Total - cfdi.Subtotal - (iva + ieps) + (retIva + retIsr) + descuentosAIeps > 0.01m;

        // PEDIMENTO: recibido lleva sus propios papeles; emitido se trata como pago directo.
        if (cfdi.EsPedimento)
        {
            if (!emitido)
            {
                // The received pedimento returns before the form is checked, so its papers are the
                // same whatever form was chosen.
                return Pedimento();
            }

            // Overrides whatever form the caller passed, null included, so an issued pedimento
            // never reaches the null-form branch.
            forma = FormaPoliza.PagoDirecto;
        }

        // Sin forma elegida solo se piden los papeles comunes.
        if (forma is null)
        {
            // With no form there is no counterpart, bank or IVA paper, and nothing optional.
            return new PapelesCfdi(Comunes(emitido, locales, retIva, retIsr), Array.Empty<PapelContable>());
        }

        var obligatorios = new List<PapelContable>();
        var opcionales = new List<PapelContable>();

        if (emitido)
        {
            // The issued path takes no optional list, so every tax paper there is mandatory and
            // opcionales stays empty.
            EmitidoPor(forma.Value, iva, ieps, locales, retIva, retIsr, obligatorios);
        }
        else
        {
            RecibidoPor(forma.Value, iva, ieps, locales, retIva, retIsr, obligatorios, opcionales);
        }

        return new PapelesCfdi(obligatorios, opcionales);
    }

    private static List<PapelContable> Comunes(bool emitido, bool locales, decimal retIva, decimal retIsr)
    {
        var lista = new List<PapelContable> { emitido ? PapelContable.Ingreso : PapelContable.Gasto };
        Si(locales, PapelContable.ImpuestosLocales, lista);

        if (emitido)
        {
            Si(retIva != 0, PapelContable.IvaRetenidoAFavor, lista);
            Si(retIsr != 0, PapelContable.IsrRetenidoAFavor, lista);
        }
        else
        {
            Si(retIva != 0, PapelContable.IvaRetenidoPorPagar, lista);
            Si(retIsr != 0, PapelContable.IsrRetenidoPorPagar, lista);
        }

        return lista;
    }

    /// <summary>
    /// The switch has no default case, so a form value outside the three handled leaves both lists
    /// empty. Received IEPS goes to the optional list, unlike the issued side.
    /// </summary>
    private static void RecibidoPor(FormaPoliza forma, decimal iva, decimal ieps, bool locales, decimal retIva, decimal retIsr, List<PapelContable> obligatorios, List<PapelContable> opcionales)
    {
        switch (forma)
        {
            case FormaPoliza.Provision:
                obligatorios.Add(PapelContable.Gasto);
                obligatorios.Add(PapelContable.Proveedor);
                Si(iva != 0, PapelContable.IvaAcreditablePendiente, obligatorios);
                Si(locales, PapelContable.ImpuestosLocales, obligatorios);
                Si(retIva != 0, PapelContable.IvaRetenidoPorPagar, obligatorios);
                Si(retIsr != 0, PapelContable.IsrRetenidoPorPagar, obligatorios);
                Si(ieps != 0, PapelContable.IepsAcreditablePendiente, opcionales);
                break;

            case FormaPoliza.PagoDirecto:
                obligatorios.Add(PapelContable.Gasto);
                Si(iva != 0, PapelContable.IvaAcreditablePagado, obligatorios);
                Si(locales, PapelContable.ImpuestosLocales, obligatorios);
                Si(retIva != 0, PapelContable.IvaRetenidoPorPagar, obligatorios);
                Si(retIsr != 0, PapelContable.IsrRetenidoPorPagar, obligatorios);
                obligatorios.Add(PapelContable.Banco);
                Si(ieps != 0, PapelContable.IepsAcreditablePagado, opcionales);
                break;

            // Provision plus payment asks for both the pending and the paid IVA papers, since the
            // entry records the liability and its settlement together.
            case FormaPoliza.ProvisionYPago:
                obligatorios.Add(PapelContable.Gasto);
                obligatorios.Add(PapelContable.Proveedor);
                Si(iva != 0, PapelContable.IvaAcreditablePendiente, obligatorios);
                Si(iva != 0, PapelContable.IvaAcreditablePagado, obligatorios);
                Si(locales, PapelContable.ImpuestosLocales, obligatorios);
                Si(retIva != 0, PapelContable.IvaRetenidoPorPagar, obligatorios);
                Si(retIsr != 0, PapelContable.IsrRetenidoPorPagar, obligatorios);
                obligatorios.Add(PapelContable.Banco);
                Si(ieps != 0, PapelContable.IepsAcreditablePendiente, opcionales);
                Si(ieps != 0, PapelContable.IepsAcreditablePagado, opcionales);
                break;
        }
    }

    /// <summary>
    /// Same layout as the received side, but with customer instead of supplier. Transferred IVA and
    /// IEPS papers are split into collected and uncollected.
    /// </summary>
    private static void EmitidoPor(FormaPoliza forma, decimal iva, decimal ieps, bool locales, decimal retIva, decimal retIsr, List<PapelContable> obligatorios)
    {
        switch (forma)
        {
            case FormaPoliza.Provision:
                obligatorios.Add(PapelContable.Ingreso);
                obligatorios.Add(PapelContable.Cliente);
                Si(iva != 0, PapelContable.IvaTrasladadoNoCobrado, obligatorios);
                Si(ieps != 0, PapelContable.IepsTrasladadoNoCobrado, obligatorios);
                Si(locales, PapelContable.ImpuestosLocales, obligatorios);
                Si(retIva != 0, PapelContable.IvaRetenidoAFavor, obligatorios);
                Si(retIsr != 0, PapelContable.IsrRetenidoAFavor, obligatorios);
                break;

            case FormaPoliza.PagoDirecto:
                obligatorios.Add(PapelContable.Ingreso);
                Si(iva != 0, PapelContable.IvaTrasladadoCobrado, obligatorios);
                Si(ieps != 0, PapelContable.IepsTrasladadoCobrado, obligatorios);
                Si(locales, PapelContable.ImpuestosLocales, obligatorios);
                Si(retIva != 0, PapelContable.IvaRetenidoAFavor, obligatorios);
                Si(retIsr != 0, PapelContable.IsrRetenidoAFavor, obligatorios);
                obligatorios.Add(PapelContable.Banco);
                break;

            case FormaPoliza.ProvisionYPago:
                obligatorios.Add(PapelContable.Ingreso);
                obligatorios.Add(PapelContable.Cliente);
                Si(iva != 0, PapelContable.IvaTrasladadoNoCobrado, obligatorios);
                Si(iva != 0, PapelContable.IvaTrasladadoCobrado, obligatorios);
                Si(ieps != 0, PapelContable.IepsTrasladadoNoCobrado, obligatorios);
                Si(ieps != 0, PapelContable.IepsTrasladadoCobrado, obligatorios);
                Si(locales, PapelContable.ImpuestosLocales, obligatorios);
                Si(retIva != 0, PapelContable.IvaRetenidoAFavor, obligatorios);
                Si(retIsr != 0, PapelContable.IsrRetenidoAFavor, obligatorios);
                obligatorios.Add(PapelContable.Banco);
                break;
        }
    }

    // Pedimento recibido: IVA de importación pagado, gasto y banco.
    private static PapelesCfdi Pedimento()
    {
        return new PapelesCfdi(
            new[] { PapelContable.IvaImportacionPagado, PapelContable.Gasto, PapelContable.Banco },
            Array.Empty<PapelContable>());
    }

    /// <summary>
    /// Only relations whose origin is Pago are considered. A tax counts if any one of them carries
    /// it with a nonzero peso amount.
    /// </summary>
    private static PapelesCfdi Pagos(CfdiDescargado cfdi, bool emitido)
    {
        var relaciones = cfdi.Relaciones.Where(r => r.Origen == OrigenRelacion.Pago).ToList();

        var esIva = relaciones.Any(r => Impuesta(r, TipoImpuesto.Traslado, "002"));
        var esIeps = relaciones.Any(r => Impuesta(r, TipoImpuesto.Traslado, "003"));
        var retIva = relaciones.Any(r => Impuesta(r, TipoImpuesto.Retencion, "002"));
        var retIsr = relaciones.Any(r => Impuesta(r, TipoImpuesto.Retencion, "001"));

        var obligatorios = new List<PapelContable>();
        var opcionales = new List<PapelContable>();

        // For issued payments, retentions are computed but add no paper; only bank, customer and
        // the IVA/IEPS pairs are listed.
        if (emitido)
        {
            // Ingreso cobrado: el IVA pasa de no cobrado a cobrado.
            obligatorios.Add(PapelContable.Banco);
            obligatorios.Add(PapelContable.Cliente);
            Si(esIva, PapelContable.IvaTrasladadoNoCobrado, obligatorios);
            Si(esIva, PapelContable.IvaTrasladadoCobrado, obligatorios);
            Si(esIeps, PapelContable.IepsTrasladadoNoCobrado, obligatorios);
            Si(esIeps, PapelContable.IepsTrasladadoCobrado, obligatorios);
        }
        else
        {
            // Gasto pagado: el IVA pasa de pendiente a pagado.
            obligatorios.Add(PapelContable.Proveedor);
            // For received payments, IVA moves from pending to paid as mandatory papers, while
            // IEPS and retention pairs are only optional.
            obligatorios.Add(PapelContable.Banco);
            Si(esIva, PapelContable.IvaAcreditablePagado, obligatorios);
            Si(esIva, PapelContable.IvaAcreditablePendiente, obligatorios);
            Si(esIeps, PapelContable.IepsAcreditablePagado, opcionales);
            Si(esIeps, PapelContable.IepsAcreditablePendiente, opcionales);
            Si(retIva, PapelContable.IvaRetenidoPendiente, opcionales);
            Si(retIva, PapelContable.IvaRetenidoPorPagar, opcionales);
            Si(retIsr, PapelContable.IsrRetenidoPendiente, opcionales);
            Si(retIsr, PapelContable.IsrRetenidoPorPagar, opcionales);
        }

        return new PapelesCfdi(obligatorios, opcionales);
    }

    private static bool Impuesta(CfdiRelacion relacion, TipoImpuesto tipo, string impuesto)
    {
        // A missing ImporteMxn counts as zero, so a tax line without a peso amount does not mark
        // the relation as taxed.
        return relacion.ImpuestosDR.Any(i => i.Tipo == tipo && i.Impuesto == impuesto && (i.ImporteMxn ?? 0m) != 0);
    }

    /// <summary>
    /// Only Provision and PagoDirecto produce papers; ProvisionYPago and null fall through to the
    /// empty result.
    /// </summary>
    private static PapelesCfdi Nomina(FormaPoliza? forma)
    {
        return forma switch
        {
            FormaPoliza.Provision => new PapelesCfdi(new[] { PapelContable.ObligacionNomina }, Array.Empty<PapelContable>()),
            FormaPoliza.PagoDirecto => new PapelesCfdi(new[] { PapelContable.Banco }, Array.Empty<PapelContable>()),
            _ => Vacio,
        };
    }

    private static void Si(bool condicion, PapelContable papel, List<PapelContable> lista)
    {
        if (condicion)
        {
            lista.Add(papel);
        }
    }

    /// <summary>
    /// Uses Importe, not a peso-converted amount, and returns 0 when no line matches.
    /// </summary>
    private static decimal Suma(CfdiDescargado cfdi, TipoImpuesto tipo, string impuesto)
        => cfdi.Impuestos.Where(i => i.Origen == OrigenImpuesto.Comprobante && i.Tipo == tipo && i.Impuesto == impuesto)
               .Sum(i => i.Importe);

    /// <summary>
    /// Null becomes empty before trimming so the comparison in Calcular never throws.
    /// </summary>
    private static string Norm(string valor) => (valor ?? "").Trim().ToUpperInvariant();
}
