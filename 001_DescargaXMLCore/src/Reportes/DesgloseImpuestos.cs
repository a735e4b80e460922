namespace DescargaXML.Core.Reportes
{
    /// <summary>
    /// Representa el desglose de impuestos de una factura para el reporte Excel.
    /// </summary>
    public sealed record DesgloseImpuestos(
        decimal? IvaTrasladadoMxn,
        decimal? IepsTrasladadoMxn,
        decimal? IsrRetenidoMxn,
        decimal? IvaRetenidoMxn,
        string TipoRetencion,
        string TipoIeps = "",  // "Cuota" o "Porcentaje" - vacío si no hay IEPS
        decimal? IepsEstimadoMxn = null  // IEPS estimado basado en tasa
    );
}
