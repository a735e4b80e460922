namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Datos del CFDI que puede componer el nombre de un archivo exportado o
/// descargado. Reúne en un solo lugar todo lo que necesitan los dos puntos
/// que forman nombres —la exportación masiva y la descarga desde la web— para
/// que nunca armen el nombre por su cuenta: si una lista de campos cambia,
/// cambia en los dos caminos a la vez.
/// </summary>
public sealed record DatosNombreArchivo(
    string Uuid,
    string RfcEmisor,
    string RfcReceptor,
    string? Serie,
    string? Folio,
    string TipoComprobante,
    bool EsCancelado);
