namespace DescargaXML.Core.Reportes;

/// <summary>
/// IVA y bases de un lado al hacer el corte (ventas o compras).
/// </summary>
public sealed class LadoIva
{
    public decimal Iva16 { get; set; }
    public decimal Iva8 { get; set; }
    public decimal IvaOtrasTasas { get; set; }
    public decimal BaseTasa0 { get; set; }
    public decimal BaseExenta { get; set; }
    /// <summary>IVA de notas de crédito; se resta del IVA neto.</summary>
    public decimal IvaNotasCredito { get; set; }
    /// <summary>IVA de complementos de pago; se suma al IVA neto.</summary>
    public decimal IvaPagos { get; set; }
    public decimal IepsNeto { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal Base16 { get; set; }
    public decimal Base8 { get; set; }
    public decimal BaseOtrasTasas { get; set; }
    public decimal BaseNotasCredito { get; set; }

    /// <summary>
    /// Payment-complement VAT adds and credit-note VAT subtracts, e.g. Iva16 160, IvaPagos 16 and
    /// IvaNotasCredito 32 give 144.
    /// </summary>
    public decimal IvaNeto => Iva16 + Iva8 + IvaOtrasTasas + IvaPagos - IvaNotasCredito;
    /// <summary>
    /// Zero-rate and exempt bases count toward the base though they carry no VAT. The credit-note
    /// base subtracts.
    /// </summary>
    public decimal BaseNeta => Base16 + Base8 + BaseOtrasTasas + BaseTasa0 + BaseExenta - BaseNotasCredito;
}
