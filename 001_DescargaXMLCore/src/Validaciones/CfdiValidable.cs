using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Vista mínima de un CFDI que alimenta las validaciones. ConceptosConCuentaPredial es la
/// cantidad de conceptos del CFDI que traen cuenta predial, o null si no aplica. Los campos
/// opcionales (PagoMontoMxn/Serie/Folio/IsrRetenido/RfcEmisor/RfcReceptor) tienen valor por
/// defecto para no obligar a los códigos que aún no los usan.
/// </summary>
public sealed record CfdiValidable(int Id,
                                   string Uuid,
                                   LadoCfdi Lado,
                                   string Tipo,
                                   DateTime Fecha,
                                   DateTime FechaFlujo,
                                   string FormaPago,
                                   string MetodoPago,
                                   string UsoCfdi,
                                   string Moneda,
                                   decimal? TipoCambio,
                                   decimal Total,
                                   bool EsCancelado,
                                   string RegimenEmisor,
                                   string RegimenReceptor,
                                   int? ConceptosConCuentaPredial,
                                   string RfcContraparte,
                                   string NombreContraparte,
                                   IReadOnlyList<RelacionValidable> Relaciones,
                                   decimal? PagoMontoMxn = null,
                                   string? Serie = null,
                                   string? Folio = null,
                                   decimal? IsrRetenido = null,
                                   string? RfcEmisor = null,
                                   string? RfcReceptor = null)
{
    /// <summary>
    /// The company is the issuer only when Lado is Emitida. Any other side, including values other
    /// than Recibida, takes the receiver's regime, so this never reads the counterparty's regime
    /// for an issued CFDI.
    /// </summary>
    public string RegimenEmpresa => Lado == LadoCfdi.Emitida ? RegimenEmisor : RegimenReceptor;

    /// <summary>
    /// Total del comprobante convertido a MXN con su TipoCambio. En Pagos (tipo P)
    /// se usa PagoMontoMxn.
    /// </summary>
    public decimal? TotalMxn => Tipo == "P"
        ? PagoMontoMxn
        : ConversionMoneda.AMxn(Total, Moneda, TipoCambio);

    /// <summary>
    /// This is a lazy filter, so it runs again on every enumeration and reflects the current
    /// Relaciones. It yields an empty sequence when no relation has Pago as its origin.
    /// </summary>
    public IEnumerable<RelacionValidable> Pagos => Relaciones.Where(r => r.Origen == OrigenRelacion.Pago);
}
