using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// FechaEmision is set only when FechaPago exists.
/// </summary>
public sealed record ImportesFila(
    DateTime Fecha, DateTime? FechaEmision, string? Moneda, decimal? TipoCambio,
    decimal? Subtotal, decimal? Trasladados, decimal? Retenidos, decimal? Total,
    decimal? SubtotalMxn, decimal? TrasladadosMxn, decimal? RetenidosMxn, decimal? TotalMxn);

/// <summary>
/// El "Importes" del historial (Ingresos y Egresos): el importe y el impuesto de cada CFDI.
/// </summary>
public static partial class ImportesHistorial
{
    /// <summary>
    /// Picks the amounts by TipoComprobante: "P" uses the payment fields, every other type uses the
    /// comprobante's own. Moneda is never null. A payment row falls back to the comprobante's
    /// Moneda only when PagoMoneda is null and TieneImportesDePago is false; otherwise it gets "".
    /// </summary>
    public static ImportesFila Importes(this CfdiDescargado c)
    {
        if (c.TipoComprobante == "N")
        {
            // En la nómina la Fecha es la del Recibo y el historial manda la fecha de flujo;
            // la Fecha de emisión sólo va cuando hay Fecha de pago.
            return new ImportesFila(c.FechaFlujo(), c.FechaPago is not null ? c.Fecha : null, c.Moneda ?? "", c.TipoCambio,
                c.Subtotal, c.ImpuestosTrasladados, c.ImpuestosRetenidos, c.Total,
                ImportesMxn.SubtotalMxn(c), ImportesMxn.ImpuestosTrasladadosMxn(c), ImportesMxn.ImpuestosRetenidosMxn(c), ImportesMxn.TotalMxn(c));
        }

        // Any type other than "N" and "P" is dated by Fecha and never has an emission date.
        if (c.TipoComprobante != "P")
            return new ImportesFila(c.Fecha, null, c.Moneda ?? "", c.TipoCambio, c.Subtotal, c.ImpuestosTrasladados, c.ImpuestosRetenidos, c.Total,
                ImportesMxn.SubtotalMxn(c), ImportesMxn.ImpuestosTrasladadosMxn(c), ImportesMxn.ImpuestosRetenidosMxn(c), ImportesMxn.TotalMxn(c));

        // El pago se pinta con sus cantidades y su moneda/E.R. de origen; su Fecha es la del Pago y la de emisión la del comprobante.
        return new ImportesFila(
            c.FechaPago ?? c.Fecha, c.FechaPago is not null ? c.Fecha : null,
            c.PagoMoneda ?? (!TieneImportesDePago(c) ? c.Moneda ?? "" : ""), c.PagoTipoCambio,
            c.PagoSubtotal, c.PagoTrasladados, c.PagoRetenidos, c.PagoMonto,
            c.PagoSubtotalMxn, c.PagoTrasladadosMxn, c.PagoRetenidosMxn, c.PagoMontoMxn);
    }

    /// <summary>Si el pago trae alguno de sus importes, en su moneda o en pesos.</summary>
    private static bool TieneImportesDePago(CfdiDescargado c) =>
        c.PagoSubtotal is not null || c.PagoTrasladados is not null || c.PagoRetenidos is not null || c.PagoMonto is not null
        || c.PagoSubtotalMxn is not null || c.PagoTrasladadosMxn is not null || c.PagoRetenidosMxn is not null || c.PagoMontoMxn is not null;
}
