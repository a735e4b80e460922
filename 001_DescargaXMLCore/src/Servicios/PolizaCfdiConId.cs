/*
 * Immutable record pairing a PolizaCfdi with its Base and IdPoliza.
 */
namespace DescargaXML.Core.Servicios;

public sealed record PolizaCfdiConId(
    string Base,
    int IdPoliza,
    PolizaCfdi Poliza);
