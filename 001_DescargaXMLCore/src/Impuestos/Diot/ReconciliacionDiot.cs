/*
 * Checks DIOT figures against the tax determination and totals layout rows by rate. CuadreDiot
 * adds the DIOT and outside amounts, subtracts the determination, and rounds each difference to
 * cents. AvisoDiot decides from the warning kind whether it blocks. TotalesTasaDiot.De folds rows
 * into per-rate totals.
 */
using DescargaXML.Core.Impuestos;

namespace DescargaXML.Core.Impuestos.Diot;

public sealed record CuadreDiot(
    decimal AcreditableDiot, decimal AcreditableFuera, decimal AcreditableDeterminacion,
    decimal NoAcreditableDiot, decimal NoAcreditableFuera, decimal NoAcreditableDeterminacion,
    decimal NoCumpleRequisitos, decimal DiferidoQueLlega)
{
    /// <summary>
    /// Rounding absorbs sub-cent noise: 100 + 20.004 - 120 = 0.004, which rounds to 0.00.
    /// </summary>
    public decimal DiferenciaAcreditable
        => Math.Round(AcreditableDiot + AcreditableFuera - AcreditableDeterminacion, 2);

    public decimal DiferenciaNoAcreditable
        => Math.Round(NoAcreditableDiot + NoAcreditableFuera - NoAcreditableDeterminacion, 2);

    /// <summary>
    /// Only the two rounded differences decide this, so NoCumpleRequisitos and DiferidoQueLlega
    /// never affect it.
    /// </summary>
    public bool Cuadra => DiferenciaAcreditable == 0 && DiferenciaNoAcreditable == 0;
}

/// <summary>
/// Avisos de la revision de la DIOT; algunos tipos bloquean.
/// </summary>
public sealed record AvisoDiot(
    TipoAvisoDiot Tipo, string Texto, string? Rfc = null)
{
    /// <summary>
    /// Blocks when the enum's numeric value is 0 to 3, 10 or 11, or the kind is
    /// RepartoSinContabilidad.
    /// </summary>
    public bool Bloquea => (int)Tipo is >= 0 and <= 3 or 10 or 11
        || Tipo == TipoAvisoDiot.RepartoSinContabilidad;
}

/// <summary>
/// Una operacion trasladada al layout <b>sin pasar por la revision automatica</b>.
/// </summary>
public sealed record OperacionSinRevisar(string Rfc, string Regimen, string TipoOperacion);

/// <summary>
/// Totales por tasa de los renglones del layout, netos de devoluciones.
/// </summary>
public sealed record TotalesTasaDiot(
    decimal Base16, decimal Base8, decimal Base0, decimal Exento, decimal NoObjeto, decimal Iva16, decimal Iva8)
{
    public static TotalesTasaDiot De(System.Collections.Generic.IEnumerable<RenglonDiot> renglones)
    {
        // Materializing once lets the seven sums below reuse the rows without re-enumerating the
        // source.
        System.Collections.Generic.List<RenglonDiot> rs = renglones.ToList();
        // Nets returns out of one rubro: Valor minus Devoluciones, summed over all rows.
        decimal Neto(RubroDiot rubro) => rs.Sum(d => d.Rubros[rubro].Valor - d.Rubros[rubro].Devoluciones);
        // Base16 joins Tasa16 with ImportacionBienes16 and Base8 joins Norte with Sur; the
        // remaining fields are plain sums with no returns subtracted.
        return new TotalesTasaDiot(
            Neto(RubroDiot.Tasa16) + Neto(RubroDiot.ImportacionBienes16),
            Neto(RubroDiot.Norte) + Neto(RubroDiot.Sur),
            rs.Sum(d => d.Tasa0),
            rs.Sum(d => d.Exentos),
            rs.Sum(d => d.NoObjeto),
            rs.Sum(d => d.Iva16),
            rs.Sum(d => d.Iva8));
    }
}
