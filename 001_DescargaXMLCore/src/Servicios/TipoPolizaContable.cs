/*
 * Immutable record naming a numeric Codigo within one Base.
 */
namespace DescargaXML.Core.Servicios;

public sealed record TipoPolizaContable(
    string Base,
    int Codigo,
    string Nombre);
