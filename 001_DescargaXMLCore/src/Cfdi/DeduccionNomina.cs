/*
 * Immutable record of TipoDeduccion, Clave, Concepto and decimal Importe, with equality by value.
 */
namespace DescargaXML.Core.Cfdi;

public sealed record DeduccionNomina(
    string TipoDeduccion,
    string Clave,
    string Concepto,
    decimal Importe
);
