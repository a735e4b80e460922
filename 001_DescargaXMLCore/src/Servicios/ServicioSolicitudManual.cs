namespace DescargaXML.Core.Servicios;

/// <summary>Servicio del SAT al que va una solicitud manual.</summary>
public enum ServicioSolicitudManual
{
    Cfdi,
    Retenciones
}
