namespace DescargaXML.Core.PortalSat;

/// <summary>Si la solicitud quedó encolada, el aviso para el usuario y, si se creó uno, el intento.</summary>
public sealed record ResultadoSolicitud(bool Encolado, string Mensaje, int? IntentoId = null);
