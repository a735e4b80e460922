/*
 * Immutable records bundle a fetched ConstanciaMcp with its id and UTC retrieval time,
 * per-institution opinion details, and a period's state with its presented declarations.
 */
using DescargaXML.Core.Declaraciones;

namespace DescargaXML.Core.Mcp;

public sealed record ConstanciaSituacionMcp(int Id, DateTime ObtenidaUtc, ConstanciaMcp Datos);
public sealed record OpinionSituacionMcp(string Institucion, bool Hay, DateOnly? Fecha, string? Sentido, string? Folio,
    bool? Vigente, int? DiasDesde, string? Mensaje);
public sealed record DeclaracionPeriodoMcp(string Periodo, string Estado, string? Motivo,
    IReadOnlyList<DeclaracionResumen> Presentadas);
