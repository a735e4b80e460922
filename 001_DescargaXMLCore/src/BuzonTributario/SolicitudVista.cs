using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>Solicitud de cancelación de CFDI con el estado de su CFDI, ya cruzado.</summary>
public sealed record SolicitudVista(
    SolicitudCancelacionBuzon Solicitud,
    int?                      CfdiId,
    bool?                     Cancelado,
    DateTime?                 FechaCfdi);
