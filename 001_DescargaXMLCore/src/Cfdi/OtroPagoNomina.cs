/*
 * Immutable value record; SubsidioCausado is nullable, and null means no value was supplied.
 */
namespace DescargaXML.Core.Cfdi;

public sealed record OtroPagoNomina(
    string TipoOtroPago,
    string Clave,
    string Concepto,
    decimal Importe,
    decimal? SubsidioCausado
);
