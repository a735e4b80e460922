/*
 * Immutable value record where Dias and Horas are decimals, so they can hold fractional counts.
 */
namespace DescargaXML.Core.Cfdi;

public sealed record HorasExtraNomina(
    decimal Dias,
    string TipoHoras,
    decimal Horas,
    decimal Importe
);
