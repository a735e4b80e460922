/*
 * Outcome of reading a base's identity: readable, absent, forbidden, or unreadable.
 */
namespace DescargaXML.Core.Servicios;

public enum EstadoIdentidadBase
{
    Legible,
    NoExiste,
    SinPermiso,
    NoSeLee
}
