using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;
using System.Linq.Expressions;

namespace DescargaXML.Core.Reportes;

/// <summary>Aplica a la consulta (SQL) el filtro por impuesto e IVA derivado de CFDIImpuestos.
/// Por defecto no filtra nada (Ninguno), por lo que la consulta se devuelve sin cambios;
/// todo filtro por impuesto es adicional a la consulta recibida.</summary>
public static class FiltrosImpuestoIva
{
    private const string Isr = "001";   // ISR
    private const string Iva = "002";   // IVA
    private const string Ieps = "003";   // IEPS

    /// <summary>Opera sobre CfdiDescargado y sus CfdiImpuesto (tabla dbo.CfdiImpuestos).</summary>
    public static IQueryable<CfdiDescargado> PorImpuestoIva(this IQueryable<CfdiDescargado> consulta,
        ImpuestoIvaFiltro f)
    {
        // Ninguno returns before the base filters, so cancelled, unknown or failed downloads stay
        // in only when no tax filter is chosen.
        if (f == ImpuestoIvaFiltro.Ninguno)
        {
            return consulta;
        }
        // Base: solo CFDIs vigentes y descargados de verdad. Excluye:
        //   - los sólo "Conocidos" (solo se conoce su UUID, no el XML), y
        //   - los cancelados y los con ErrorDescarga.
        consulta = consulta
            .Where(c => c.Estado != EstadoCfdi.Conocido && c.Estado != EstadoCfdi.ErrorDescarga && !c.EsCancelado)
            // Solo Ingreso (I), Egreso (E), Pago (P). Se excluyen Traslado (T) y
            // Nómina (N) y Folios (vacío/sin tipo), no generan impuestos emitidos/recibidos.
            .Where(c => c.TipoComprobante == "P"
                     || ((c.TipoComprobante == "I" || c.TipoComprobante == "E")
                         && (c.MetodoPago == null || c.MetodoPago != "PPD")))
            // Solo pagos, CFDIs en MXN/XXX (o sin moneda) o con un TipoCambio válido.
            .Where(c => c.TipoComprobante == "P"
                     || c.Moneda == null || c.Moneda.Trim() == "" || c.Moneda.Trim() == "MXN" || c.Moneda.Trim() == "XXX"
                     || (c.TipoCambio != null && c.TipoCambio > 0));
        // Income and credit notes with MetodoPago "PPD" were dropped above. An enum value not
        // listed below still gets those base filters through default, unlike Ninguno.
        switch (f)
        {            
            case ImpuestoIvaFiltro.Iva16:
                // Rates are compared exactly, so a stored 0.160000 matches but 0.1600001 does not.
                // Exempt rows are skipped even when a rate is set.
                return consulta.Where(c => c.TipoComprobante == "I"
                                           && c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Iva
                                           && (i.TipoFactor == null || i.TipoFactor != "Exento")
                                           && i.TasaOCuota == 0.16m));

            case ImpuestoIvaFiltro.Iva8:
                return consulta.Where(c => c.TipoComprobante == "I"
                                           && c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Iva
                && (i.TipoFactor == null || i.TipoFactor != "Exento")
                                           && i.TasaOCuota == 0.08m));

            // A missing rate counts as another rate. Zero, 16 % and 8 % are left out, so this
            // never overlaps Iva16 or Iva8.
            case ImpuestoIvaFiltro.IvaOtras:
                return consulta.Where(c => c.TipoComprobante == "I"
                                           && c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Iva
                && (i.TipoFactor == null || i.TipoFactor != "Exento")
                                           && (i.TasaOCuota == null || (i.TasaOCuota != 0.16m
                                               && i.TasaOCuota != 0.08m && i.TasaOCuota != 0))));

            // From here on the match depends on a nonzero ImporteMxn rather than on the rate.
            case ImpuestoIvaFiltro.IvaNotas:
                return consulta.Where(c => c.TipoComprobante == "E"
                                           && c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Iva
                                               && i.ImporteMxn != 0));

            case ImpuestoIvaFiltro.IvaPagos:
                return consulta.Where(c => c.TipoComprobante == "P"
                                           && c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Iva
                                               && i.ImporteMxn != 0));

            // Not limited by TipoComprobante, so it covers income, credit notes and payments
            // together.
            case ImpuestoIvaFiltro.IvaNeto:
                return consulta.Where(c => c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Iva
                                               && i.ImporteMxn != 0));

            case ImpuestoIvaFiltro.Ieps:
                return consulta.Where(c => c.Impuestos.Any(i => i.Tipo == 0 && i.Impuesto == Ieps
                                               && i.ImporteMxn != 0));

            // Withheld taxes use Tipo 1 rows, while the VAT and IEPS filters above use Tipo 0.
            case ImpuestoIvaFiltro.IvaRetenido:
                return consulta.Where(c => c.Impuestos.Any(i => i.Tipo == TipoImpuesto.Retencion && i.Impuesto == Iva
                                               && i.ImporteMxn != 0));

            case ImpuestoIvaFiltro.IsrRetenido:
                return consulta.Where(c => c.Impuestos.Any(i => i.Tipo == TipoImpuesto.Retencion && i.Impuesto == Isr
                                               && i.ImporteMxn != 0));

            default:
                return consulta;
        }
    }

    /// <summary>
    /// Ninguno and any unlisted value give an empty label.
    /// </summary>
    public static string Describir(ImpuestoIvaFiltro f) => f switch
    {
        ImpuestoIvaFiltro.Iva16 => "IVA 16 %",
        ImpuestoIvaFiltro.Iva8 => "IVA 8 %",
        ImpuestoIvaFiltro.IvaOtras => "IVA otras tasas",
        ImpuestoIvaFiltro.IvaNotas => "IVA de notas de crédito",
        ImpuestoIvaFiltro.IvaPagos => "IVA de pagos",
        ImpuestoIvaFiltro.IvaNeto => "IVA neto",
        ImpuestoIvaFiltro.Ieps => "IEPS",
        ImpuestoIvaFiltro.IvaRetenido => "IVA retenido",
        ImpuestoIvaFiltro.IsrRetenido => "ISR retenido",
        _ => string.Empty,
    };
}
