/*
 * Immutable row that ties an RFC and its role to person and account codes.
 */
namespace DescargaXML.Core.Contabilizacion
{
    public sealed record RenglonAltaPadron(
        string Rfc,
        PapelAltaTercero Papel,
        string CodigoPersona,
        string CodigoCuenta,
        string Nombre);
}
