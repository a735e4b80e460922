namespace DescargaXML.Core.Reportes;

/// <summary>
/// Partida (concepto) de factura que lleva consigo los datos de su CFDI: fecha, tipo,
/// serie, folio, contraparte, moneda y tipo de cambio.
///
/// <para><b>Moneda exacta</b>: cada importe sale con la Moneda y el TipoCambio del propio
/// CFDI, tal cual. Los importes en MXN existen para no mezclar monedas al agregar.</para>
/// </summary>
public sealed record PartidaConcepto(
    int CfdiId,
    int NumConcepto,
    DateTime Fecha,
    string TipoComprobante,
    string Serie,
    string Folio,
    string Uuid,
    int EmpresaId,
    string EmpresaRfc,
    string Sentido,
    string RfcContraparte,
    string NombreContraparte,
    string Moneda,
    decimal? TipoCambio,
    string ClaveProdServ,
    string NoIdentificacion,
    string ClaveUnidad,
    string Unidad,
    string Descripcion,
    decimal Cantidad,
    decimal ValorUnitario,
    decimal Importe,
    decimal? Descuento,
    decimal? IvaTrasladado,
    decimal? IepsTrasladado,
    decimal? IsrRetenido,
    decimal? IvaRetenido)
{
    /// <summary>La moneda no es MXN y el CFDI no trae un tipo de cambio utilizable.</summary>
    public bool SinTipoCambio => !ConversionMoneda.EsConvertible(Moneda, TipoCambio);

    /// <summary>Convierte un importe de esta partida a pesos con el tipo de cambio del CFDI.</summary>
    public decimal? EnMxn(decimal? importe)
    {
        if (importe.HasValue)
        {
            // Every amount converts with the Moneda and TipoCambio of this line's own CFDI, so
            // lines from different invoices each keep their own rate.
            return ConversionMoneda.AMxn(importe.Value, Moneda, TipoCambio);
        }
        // A missing amount stays null rather than becoming zero, so an absent discount or tax
        // never shows up as a zero peso amount.
        return null;
    }

    /// <summary>
    /// Nullable even though ValorUnitario always has a value, because the result comes from EnMxn.
    /// </summary>
    public decimal? ValorUnitarioMxn => EnMxn(ValorUnitario);

    public decimal? ImporteMxn => EnMxn(Importe);

    public decimal? DescuentoMxn => EnMxn(Descuento);

    public decimal? IvaTrasladadoMxn => EnMxn(IvaTrasladado);

    public decimal? IepsTrasladadoMxn => EnMxn(IepsTrasladado);

    public decimal? IsrRetenidoMxn => EnMxn(IsrRetenido);

    public decimal? IvaRetenidoMxn => EnMxn(IvaRetenido);
}
