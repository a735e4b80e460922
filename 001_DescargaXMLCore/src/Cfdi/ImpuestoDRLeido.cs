/*
 * Record holding one read tax line: its kind, tax code, factor, rate, base and amount values.
 */
namespace DescargaXML.Core.Cfdi;

public sealed record ImpuestoDRLeido(TipoImpuesto Tipo, string Impuesto, string? TipoFactor, decimal? TasaOCuota,
                                     decimal? BaseDR, decimal ImporteDR, decimal? BaseMxn, decimal? ImporteMxn);
