/*
 * Outcomes a SAT download request can report, including quota and size limits.
 */
namespace DescargaXML.Core.Servicios;

public enum EstadoSolicitudSat
{
    EnProceso,
    Terminada,
    SinInformacion,
    CuotaExcedida,
    Rechazada,
    TamanioExcedido
}
