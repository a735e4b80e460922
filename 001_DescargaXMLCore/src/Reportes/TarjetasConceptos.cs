/*
 * Immutable record of summary counts, plus net totals in MXN for each direction.
 */
namespace DescargaXML.Core.Reportes;

public sealed record TarjetasConceptos(
    int Partidas,
    int Cfdis,
    decimal NetoEmitidasMxn,
    decimal NetoRecibidasMxn,
    int SinTipoCambio);
