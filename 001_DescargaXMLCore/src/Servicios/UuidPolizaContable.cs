/*
 * Immutable record linking a Uuid to an IdPoliza in one Base.
 */
namespace DescargaXML.Core.Servicios;

public sealed record UuidPolizaContable(
    string Base,
    string Uuid,
    int IdPoliza,
    bool EsMovimiento,
    string GuidMovimiento);
