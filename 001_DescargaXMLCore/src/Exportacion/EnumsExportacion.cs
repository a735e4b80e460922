namespace DescargaXML.Core.Exportacion;

/// <summary>Qué campo del comprobante forma el nombre del archivo de salida</summary>
public enum CampoNombreArchivo
{
    /// <summary>
    /// RfcEmisor is zero, so an unset choice is RfcEmisor.
    /// </summary>
    RfcEmisor = 0,
    RfcReceptor = 1,
    Serie = 2,
    Folio = 3,
    Uuid = 4,
    TipoComprobante = 5,
    Estatus = 6
}

/// <summary>Qué formato se regresa por cada CFDI seleccionado en la exportación</summary>
public enum ContenidoExportacion
{
    /// <summary>Solo el XML del CFDI</summary>
    Xml = 0,

    /// <summary>Solo el PDF</summary>
    Pdf = 1,

    /// <summary>XML y PDF</summary>
    Ambos = 2
}
