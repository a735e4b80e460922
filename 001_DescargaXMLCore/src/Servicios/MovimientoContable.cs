/*
 * Immutable record holding one movement line with its póliza header values; two instances compare
 * equal only when all twenty fields match.
 */
namespace DescargaXML.Core.Servicios;

/// <summary>
/// CodigoSegmento is null when omitted, and either date may be null.
/// </summary>
public sealed record MovimientoContable(
    string Base,
    int IdPoliza,
    int Ejercicio,
    int Periodo,
    int TipoPol,
    string TipoPoliza,
    int Folio,
    DateTime? FechaPoliza,
    string ConceptoPoliza,
    string GuidPoliza,
    int NumMovto,
    int IdCuenta,
    bool Cargo,
    decimal Importe,
    decimal ImporteME,
    string Referencia,
    string ConceptoMovimiento,
    DateTime? FechaMovimiento,
    string GuidMovimiento,
    string? CodigoSegmento = null);
