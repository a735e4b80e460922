/*
 * Defines an immutable positional record with value equality that holds one catalog entry; the
 * nullable IdCuentaSuperior can link it to another entry.
 */
namespace DescargaXML.Core.Servicios;

/// <summary>
/// Parameters after IdCuentaSuperior default to null or false, so callers may omit them.
/// </summary>
public sealed record CuentaCatalogoContable(
    string Base,
    int IdCuenta,
    string Codigo,
    string Nombre,
    string Tipo,
    int CtaMayor,
    bool Afectable,
    bool EsBaja,
    string CodigoAgrupador,
    int? IdCuentaSuperior,
    string? MonedaSat = null,
    bool SegmentoEnMovimientos = false,
    DateTime? FechaRegistro = default,
    bool CtaEfectivo = false,
    int? DigAgrup = default,
    int? Consume = default,
    int? SistOrigen = default,
    int? CodigoMoneda = default,
    string? CodigoSegmento = default,
    string? CodigoRubro = default);
