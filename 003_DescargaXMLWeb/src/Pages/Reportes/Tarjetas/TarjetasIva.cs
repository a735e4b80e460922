/*
 * Adds up monthly IVA rows into cards for transferred IVA, creditable IVA, import IVA when
 * present, the balance and withholdings. Empty input yields no cards. Totals may mix several
 * companies, and the balance card says so when they do.
 */
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

public static class TarjetasIva
{
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<IvaPorMes> filas, int sinTipoCambio)
    {
        if (filas.Count == 0) return Array.Empty<TarjetaResumen>();

        // The missing exchange rate note goes on every card except Retenciones.
        string? nota = sinTipoCambio > 0 ? FormatoTarjeta.N(sinTipoCambio) + " sin tipo de cambio" : null;
        decimal Suma(Func<IvaPorMes, decimal> f) => filas.Sum(f);
        // Whole-period sums: net transferred IVA, net creditable IVA, import IVA and the per-row
        // Diferencia.
        decimal Ivas = Suma(f => f.Trasladado.IvaNeto),
                Ivar = Suma(f => f.Acreditable.IvaNeto),
                Iva  = Suma(f => f.ImportacionAcreditable),
                Difer = Suma(f => f.Diferencia);
        // Counted so the balance card can note when the figures add up more than one company.
        int empresas = filas.Select(f => f.EmpresaId).Distinct().Count();

        // The sign picks the label and only the magnitude is shown. For example, Difer = -1200
        // displays 1200 with "a favor", and 0 shows "en cero".
        string dif = Difer > 0 ? "a cargo" : Difer < 0 ? "a favor" : "en cero";

        var cuadro = new List<TarjetaResumen>
        {
            new("IVA trasladado", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Ivas)) }, Array.Empty<DetalleTarjeta>(), nota),
            new("IVA acreditable", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Ivar)) }, Array.Empty<DetalleTarjeta>(), nota)
        };
        // The import IVA card is added only for a positive total, so the list holds four or five
        // cards.
        if (Iva > 0) cuadro.Add(new("IVA de importación", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Iva)) }, Array.Empty<DetalleTarjeta>(), nota));
        cuadro.Add(new("Diferencia", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Math.Abs(Difer)), dif) },
            empresas > 1 ? new[] { new DetalleTarjeta($"Suma de {empresas} empresas") } : Array.Empty<DetalleTarjeta>(), nota));
        // Each figure adds IVA and ISR withheld on one side. The details split them by tax, shown
        // as issued / received.
        cuadro.Add(new("Retenciones", new[]
            {
                new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.Trasladado.IvaRetenido + f.Trasladado.IsrRetenido)), "en emitidas"),
                new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.Acreditable.IvaRetenido + f.Acreditable.IsrRetenido)), "en recibidas")
            },
            new[]
            {
                new DetalleTarjeta("IVA ret. " + FormatoTarjeta.Pesos(Suma(f => f.Trasladado.IvaRetenido)) + " / " +
                                   FormatoTarjeta.Pesos(Suma(f => f.Acreditable.IvaRetenido))),
                new DetalleTarjeta("ISR ret. " + FormatoTarjeta.Pesos(Suma(f => f.Trasladado.IsrRetenido)) + " / " +
                                   FormatoTarjeta.Pesos(Suma(f => f.Acreditable.IsrRetenido)))
            }));

        return cuadro;
    }
}
