/*
 * Two immutable positional records that only carry data and compare by value.
 */
namespace DescargaXML.Core.Servicios;

/// <summary>
/// IdCuentaCheques and NombreMoneda are optional and default to null.
/// </summary>
public sealed record CuentaBancoContable(
    string Base,
    int IdCuenta,
    string Codigo,
    string Nombre,
    string CodigoAgrupador,
    string ClaveCuentaCheques,
    string NombreCuentaCheques,
    string Banco,
    string Moneda,
    int? IdCuentaCheques = null,
    string? NombreMoneda = null);

/// <summary>
/// Equality compares all six members.
/// </summary>
public sealed record DocumentoBancarioMuestra(
    string Base,
    string Tipo,
    int IdCuentaCheques,
    int IdDocumentoDe,
    string TipoDocumento,
    int Origen);
