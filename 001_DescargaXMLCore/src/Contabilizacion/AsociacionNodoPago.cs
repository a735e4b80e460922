/*
 * Immutable value record pairing a UuidRep string with a NumNodoPago number.
 */
namespace DescargaXML.Core.Contabilizacion
{
    public sealed record AsociacionNodoPago(string UuidRep, int NumNodoPago);
}
