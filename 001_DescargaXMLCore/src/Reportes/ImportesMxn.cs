using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Importes de un <c>CfdiDescargado</c> ya cargado expresados en pesos MXN. Reutilizan la lógica
/// compartida de tipo de cambio (<see cref="ConversionMoneda"/>).
/// </summary>
public static class ImportesMxn
{
    /// <summary>¿Puede sumarse sin convertir y sin inventar? (Ver <see cref="ConversionMoneda.EsConvertible"/>.)</summary>
    public static bool EsConvertible(this CfdiDescargado c) => ConversionMoneda.EsConvertible(c.Moneda, c.TipoCambio);

    /// <summary>
    /// Each amount is rounded separately, so a converted subtotal plus converted taxes can differ
    /// from TotalMxn by a cent.
    /// </summary>
    public static decimal? SubtotalMxn(this CfdiDescargado c) => ConversionMoneda.AMxn(c.Subtotal, c.Moneda, c.TipoCambio);

    public static decimal? TotalMxn(this CfdiDescargado c) => ConversionMoneda.AMxn(c.Total, c.Moneda, c.TipoCambio);

    /// <summary>
    /// El total antes de impuestos, por DIFERENCIA (<c>Total − trasladados + retenidos</c>), no
    /// leído del atributo <c>SubTotal</c>.
    /// </summary>
    public static decimal? TotalSinImpuestosMxn(this CfdiDescargado c)
        => ConversionMoneda.AMxn(c.Total - (c.ImpuestosTrasladados ?? 0) + (c.ImpuestosRetenidos ?? 0), c.Moneda, c.TipoCambio);

    /// <summary>
    /// Returns null when the document reports no transferred taxes. TotalSinImpuestosMxn instead
    /// treats a missing figure as 0.
    /// </summary>
    public static decimal? ImpuestosTrasladadosMxn(this CfdiDescargado c)
        => c.ImpuestosTrasladados is { } v ? ConversionMoneda.AMxn(v, c.Moneda, c.TipoCambio) : null;

    /// <summary>
    /// The same null rule applies to withheld taxes. Under XXX, a reported amount becomes 0.
    /// </summary>
    public static decimal? ImpuestosRetenidosMxn(this CfdiDescargado c)
        => c.ImpuestosRetenidos is { } v ? ConversionMoneda.AMxn(v, c.Moneda, c.TipoCambio) : null;
}
