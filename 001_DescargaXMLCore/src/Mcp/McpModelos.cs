/*
 * Immutable records that carry tax results: a capped row list with its full count, per-side tax
 * amounts, a monthly pair of sides, and overall totals.
 */
namespace DescargaXML.Core.Mcp;
using System.Collections.Generic;

public sealed record RenglonesMcp<T>(IReadOnlyList<T> Mostrados, int Total)
{
    /// <summary>
    /// True only when rows were left out; for example, Total 120 with 50 shown gives true, while
    /// equal counts give false.
    /// </summary>
    public bool Recortado => Total > Mostrados.Count;
}

public sealed record LadoIvaMcp(
    decimal Iva16, decimal Iva8, decimal IvaOtrasTasas, decimal IvaPagos,
    decimal IvaNotasCredito, decimal IvaNeto, decimal BaseNeta,
    decimal IvaRetenido, decimal IsrRetenido);

public sealed record IvaMesMcp(
    int Anio, int Mes, LadoIvaMcp Trasladado, LadoIvaMcp Acreditable,
    decimal Diferencia, int SinTipoCambio, decimal ImportacionAcreditable);

public sealed record TotalesIvaMcp(
    decimal IvaTrasladado, decimal IvaAcreditable, decimal Diferencia,
    decimal RetencionesEnEmitidas, decimal RetencionesEnRecibidas,
    int SinTipoCambio, decimal ImportacionAcreditable);
