/*
 * Immutable record pairing a company's Id, Rfc and RazonSocial with its read-only list of
 * EvaluacionVista entries.
 */
namespace DescargaXML.Core.Pendientes;

public sealed record EncabezadoCliente(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    IReadOnlyList<EvaluacionVista> Evaluaciones);
