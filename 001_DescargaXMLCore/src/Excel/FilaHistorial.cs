using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Excel;

/// <summary>
/// Fila tal como se renderiza en el Historial (hoja "Historial" del xlsx).
/// Fecha es la fecha de pago para pagos y la de emisión para el resto (la
/// columna "Fecha (pago)"); FechaEmision es la fecha del comprobante para todos.
/// Se construye en <see cref="Crear"/> reutilizando los mismos helpers que las
/// columnas equivalentes de cada CFDI (incluye los datos de sustitución/cancelación).
/// </summary>
public sealed record FilaHistorial(
    string Uuid,
    string Serie,
    string Folio,
    string Empresa,
    string Sentido,
    string Tipo,
    string RfcEmisor,
    string NombreEmisor,
    string RfcReceptor,
    string NombreReceptor,
    DateTime Fecha,
    DateTime FechaEmision,
    string FormaPago,
    string UsoCfdi,
    string MetodoPago,
    string Moneda,
    decimal? TipoCambio,
    decimal? Subtotal,
    decimal? ImpuestosTrasladados,
    decimal? ImpuestosRetenidos,
    decimal? Total,
    decimal? SubtotalMxn,
    decimal? ImpuestosTrasladadosMxn,
    decimal? ImpuestosRetenidosMxn,
    decimal? TotalMxn,
    string Poliza,
    string Estatus,
    string EstadoAdd,
    int Intentos,
    string UltimoError,
    string Observaciones,
    string FechaCancelacion = "",
    string SustituidoPor = "",
    string MotivoCancelacion = "",
    decimal? IvaTrasladadoMxn = null,
    decimal? IepsTrasladadoMxn = null,
    decimal? IsrRetenidoMxn = null,
    decimal? IvaRetenidoMxn = null,
    string TipoRetencion = "",
    string TipoIeps = "",
    decimal? IepsEstimadoMxn = null)
{
    /// <summary>
    /// Builds the row from one downloaded CFDI. poliza defaults to empty; when no sustitucion is
    /// given it is passed to the cancellation helpers as null.
    /// </summary>
    public static FilaHistorial Crear(CfdiDescargado c, string poliza = "",
        InfoSustitucion? sustitucion = null, DesgloseImpuestos? desglose = null)
    {
        // imp supplies both the date shown as Fecha and every amount, in original currency and in
        // MXN, so these columns come from a single source.
        var imp = ImportesHistorial.Importes(c);
        // A breakdown the caller already has is used as is; only when it is null is it computed
        // from the CFDI's taxes and concepts.
        var d = desglose ?? DesgloseImpuestosHistorial.Calcular(c, c.Impuestos, c.Conceptos);
        // Arguments are positional and many share a type, so a swapped pair still compiles.
        // Nullable texts become "", so text columns are never null.
        return new(
            c.Uuid,
            c.Serie ?? "",
            c.Folio ?? "",
            c.Empresa?.Rfc ?? "",
            SentidoCfdi.Sentido(c),
            CatalogoSat.DescribirTipoComprobante(c.TipoComprobante),
            c.RfcEmisor,
            c.NombreEmisor ?? "",
            c.RfcReceptor,
            c.NombreReceptor ?? "",
            imp.Fecha,
            c.Fecha,
            CatalogoSat.DescribirFormaPago(c.FormaPago),
            CatalogoSat.DescribirUsoCfdi(c.UsoCfdi),
            c.MetodoPago ?? "",
            imp.Moneda,
            imp.TipoCambio,
            imp.Subtotal,
            imp.Trasladados,
            imp.Retenidos,
            imp.Total,
            imp.SubtotalMxn,
            imp.TrasladadosMxn,
            imp.RetenidosMxn,
            imp.TotalMxn,
            poliza,
            c.EsCancelado ? "Cancelado" : "Vigente",
            TablasPdfReportes.EtiquetaEstado(c.Estado),
            c.Intentos,
            c.UltimoError ?? "",
            c.Estado == EstadoCfdi.Conocido ? "Pendiente de descarga" : "",
            TextoCancelacion.Fecha(c) ?? "",
            TextoCancelacion.SustituidoPor(sustitucion),
            TextoCancelacion.Motivo(c, sustitucion) ?? "",
            d.IvaTrasladadoMxn,
            d.IepsTrasladadoMxn,
            d.IsrRetenidoMxn,
            d.IvaRetenidoMxn,
            d.TipoRetencion,
            d.TipoIeps,
            d.IepsEstimadoMxn);
    }
}
