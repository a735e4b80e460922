/*
 * Adds up monthly income and expense rows into four peso cards: net income, net expenses, payroll
 * and payments. Each figure is an independent sum over every row. No rows yields no cards.
 */
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

public static class TarjetasIngresosEgresos
{
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<IngresoEgresoPorMes> filas, int sinTipoCambio)
    {
        if (filas.Count == 0) return Array.Empty<TarjetaResumen>();

        // A count of rows missing an exchange rate, for example 3, becomes the note "3 sin tipo de
        // cambio". It is attached only to the income and expense cards, not to payroll or
        // payments.
        string? nota = sinTipoCambio > 0 ? FormatoTarjeta.N(sinTipoCambio) + " sin tipo de cambio" : null;
        // Each call re-walks all rows with the given selector, so every card figure totals all
        // months.
        decimal Suma(Func<IngresoEgresoPorMes, decimal> f) => filas.Sum(f);

        return new[]
        {
            new TarjetaResumen("Ingresos netos", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.IngresosNetos))) },
                new[] { new DetalleTarjeta("Notas de crédito emitidas " + FormatoTarjeta.Pesos(Suma(f => f.NotasCreditoEmitidas))) }, nota),
            new TarjetaResumen("Egresos netos", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.EgresosNetos))) },
                new[] { new DetalleTarjeta("Notas de crédito recibidas " + FormatoTarjeta.Pesos(Suma(f => f.NotasCreditoRecibidas))) }, nota),
            new TarjetaResumen("Nómina", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.NominaNeto))) },
                new[] { new DetalleTarjeta("Percepciones " + FormatoTarjeta.Pesos(Suma(f => f.NominaPercepciones)) +
                    " · deducciones " + FormatoTarjeta.Pesos(Suma(f => f.NominaDeducciones))) }),
            new TarjetaResumen("Pagos", new[]
            {
                new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.PagosRecibidos)), "recibidos"),
                new CifraTarjeta(FormatoTarjeta.Pesos(Suma(f => f.PagosRealizados)), "realizados")
            }, Array.Empty<DetalleTarjeta>())
        };
    }
}
