/*
 * Immutable records carrying an income and expense summary for one company and date range, with
 * criteria, notices, one totals record and rows wrapped in RenglonesMcp.
 */
namespace DescargaXML.Core.Mcp;
/// <summary>
/// Each row is keyed by Anio, Mes and Tipo, and SinTipoCambio is an int beside the decimal amounts.
/// </summary>
public sealed record FilaIngresosMcp(
    int Anio, int Mes, string Tipo, decimal Ingresos, decimal Egresos, decimal NotasCreditoEmitidas,
    decimal NotasCreditoRecibidas, decimal IngresosNetos, decimal EgresosNetos,
    decimal NominaNeto, decimal PagosRecibidos, decimal PagosRealizados, int SinTipoCambio);

/// <summary>
/// Unlike a row, totals also carry NominaPercepciones and NominaDeducciones.
/// </summary>
public sealed record TotalesIngresosMcp(
    decimal Ingresos, decimal NotasCreditoEmitidas, decimal IngresosNetos, decimal Egresos,
    decimal NotasCreditoRecibidas, decimal EgresosNetos, decimal NominaPercepciones,
    decimal NominaDeducciones, decimal NominaNeto, decimal PagosRecibidos, decimal PagosRealizados,
    int SinTipoCambio);

public sealed record IngresosEgresosMcp(
    int EmpresaId, string Rfc, DateOnly Desde, DateOnly Hasta, IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos, TotalesIngresosMcp Totales, RenglonesMcp<FilaIngresosMcp> Filas);
