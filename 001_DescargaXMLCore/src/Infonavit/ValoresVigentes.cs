/*
 * Looks up the Infonavit value of a concept in force on a date.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Infonavit;

public sealed class ValoresVigentes
{
    private readonly IReadOnlyList<ValorInfonavit> _valores;

    public ValoresVigentes(IReadOnlyList<ValorInfonavit> valores) => _valores = valores;

    /// <summary>
    /// Both ends are inclusive and a null end is open; overlapping ranges pick the latest start,
    /// and no match gives null.
    /// </summary>
    public decimal? En(ConceptoValorInfonavit concepto, DateOnly fecha) =>
        _valores
            .Where(v => v.Concepto == concepto && v.Desde <= fecha && (v.Hasta == null || v.Hasta >= fecha))
            .OrderByDescending(v => v.Desde)
            .Select(v => (decimal?)v.Valor)
            .FirstOrDefault();
}
