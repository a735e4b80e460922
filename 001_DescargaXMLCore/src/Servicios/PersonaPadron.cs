/*
 * Immutable value-equality record holding one entry's identifiers, Rfc and three boolean flags.
 */
namespace DescargaXML.Core.Servicios;

public sealed record PersonaPadron(
    string Base,
    int Id,
    string Codigo,
    string Rfc,
    bool EsCliente,
    bool EsProveedor,
    bool Baja);
