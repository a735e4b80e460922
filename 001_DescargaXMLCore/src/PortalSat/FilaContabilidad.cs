using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Un envío de contabilidad, tal como lo lista el Portal.
/// </summary>
public sealed record FilaContabilidad(
    string Folio,
    int Ejercicio,
    int Periodo,
    string Motivo,
    TipoArchivoContabilidad TipoArchivo,
    string TipoEnvio,
    string NombreArchivo,
    DateTime FechaRecepcion,
    EstatusEnvioContabilidad Estatus,
    string EstatusTexto);
