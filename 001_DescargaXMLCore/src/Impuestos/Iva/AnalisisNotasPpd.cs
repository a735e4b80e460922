/*
 * Compares a credit note on a PPD invoice with its payments and earlier notes to derive the
 * outstanding balance and excess, then suggests a treatment that Fraccion turns into the share of
 * the note to reflect.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

public sealed record MovimientoPpd(DateTime Fecha, decimal Importe);

public sealed record EntradaNotaPpd(
    DateTime FechaNota,
    decimal ImporteNota,
    decimal TotalFactura,
    IReadOnlyList<MovimientoPpd> Pagos,
    IReadOnlyList<MovimientoPpd> NotasAnteriores,
    decimal? SaldoInsolutoUltimoRep);

public sealed record AnalisisNotaPpd(
    decimal PagadoAntes,
    decimal PagadoDespues,
    decimal Saldo,
    decimal Excedente,
    TratamientoNotaPpd Sugerencia,
    bool SaldoNoCuadra);

public static class AnalisisNotasPpd
{
    // Margen por redondeo para declarar que el saldo no cuadra.
    private const decimal Tolerancia = 1m;

    public static AnalisisNotaPpd Analizar(EntradaNotaPpd e)
    {
        // A payment dated exactly at the note counts as paid before it.
        var pagadoAntes = e.Pagos.Where(p => p.Fecha <= e.FechaNota).Sum(p => p.Importe);
        var pagadoDespues = e.Pagos.Where(p => p.Fecha > e.FechaNota).Sum(p => p.Importe);
        var pagadasAntes = e.NotasAnteriores.Sum(n => n.Importe);

        // May go negative; only the clamped value drives the suggestion, while the raw one feeds
        // the mismatch check.
        var saldoCrudo = e.TotalFactura - pagadoAntes - pagadasAntes;
        var saldo = Math.Max(0m, saldoCrudo);
        var excedente = Math.Max(0m, e.ImporteNota - saldo);

        // Example: total 1000, 700 paid before, note 500 gives balance 300 and excess 200, so
        // SoloParteCobrada, and Fraccion returns 200/500 = 0.4.
        var sugerencia = saldo <= 0m ? TratamientoNotaPpd.Considerar
            : excedente <= 0m ? TratamientoNotaPpd.NoConsiderar
            : TratamientoNotaPpd.SoloParteCobrada;

        // Skipped when the last REP balance is null.
        var noCuadra = e.SaldoInsolutoUltimoRep is decimal sie && Math.Abs(sie - saldoCrudo) > Tolerancia;

        return new AnalisisNotaPpd(pagadoAntes, pagadoDespues, saldo, excedente, sugerencia, noCuadra);
    }

    /// <summary>Fracción de la nota que se debe reflejar según el tratamiento elegido.</summary>
    public static decimal Fraccion(TratamientoNotaPpd t, AnalisisNotaPpd a, decimal importeNota) => t switch
    {
        TratamientoNotaPpd.Considerar => 1m,
        TratamientoNotaPpd.NoConsiderar => 0m,
        _ => importeNota <= 0m ? 0m : Math.Min(1m, a.Excedente / importeNota),
    };
}
