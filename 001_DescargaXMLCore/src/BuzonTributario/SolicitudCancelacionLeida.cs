namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Una solicitud de cancelación leída de un comunicado del buzón.
/// </summary>
/// <param name="IdComunicado">Folio del comunicado.</param>
/// <param name="FechaSolicitud">Fecha-hora de la solicitud.</param>
/// <param name="Uuids">Folios fiscales (UUID) de los CFDI que el emisor pide cancelar.</param>
public sealed record SolicitudCancelacionLeida(
    string IdComunicado,
    DateTime FechaSolicitud,
    IReadOnlyList<string> Uuids);
