/*
 * Immutable record pairing an account code with a date-only value.
 */
namespace DescargaXML.Core.Contabilizacion;

public sealed record ConciliadoEnBanco(
    string CodigoCuenta,
    DateOnly Fecha);
