/*
 * SAT status for a receipt: valid, cancelled, or not found.
 */
namespace DescargaXML.Core.Servicios;

public enum EstadoSat
{
    Vigente,
    Cancelado,
    NoEncontrado
}
