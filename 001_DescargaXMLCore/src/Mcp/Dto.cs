/*
 * Immutable positional records with value equality that carry query results; one bundles a
 * date-range summary with optional breakdowns, the other describes one related CFDI.
 */
namespace DescargaXML.Core.Mcp;

/// <summary>
/// PorEmpleado and PorConcepto are nullable, so either breakdown may be absent alongside Totales.
/// </summary>
public sealed record NominaMcp(
    int EmpresaId,
    string Rfc,
    DateOnly Desde,
    DateOnly Hasta,
    string Vista,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    ResumenNominaMcp Totales,
    RenglonesMcp<FilaEmpleadoNominaMcp>? PorEmpleado,
    RenglonesMcp<FilaConceptoNominaMcp>? PorConcepto);

/// <summary>
/// FechaPago is nullable and Fecha is not, so a record can exist without a payment date.
/// </summary>
public sealed record CfdiRelacionadoMcp(
    int CfdiId,
    string Uuid,
    string Tipo,
    string SerieFolio,
    DateTime Fecha,
    DateTime? FechaPago,
    string RfcEmisor,
    string NombreEmisor,
    string RfcReceptor,
    string NombreReceptor,
    decimal Total,
    string Moneda,
    bool Cancelado);
