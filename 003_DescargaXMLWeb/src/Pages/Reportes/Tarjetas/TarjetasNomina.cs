/*
 * Builds three payroll cards from one summary: net with the receipt count, earnings with other
 * payments and subsidy, and deductions split into ISR, IMSS and others.
 */
using DescargaXML.Core.Reportes.Nomina;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

public static class TarjetasNomina
{
    public static IReadOnlyList<TarjetaResumen> Armar(ResumenNomina t)
    {
        // Zero receipts returns no cards, even if any amounts are nonzero.
        if (t.Recibos == 0) return Array.Empty<TarjetaResumen>();

        return new[]
        {
            new TarjetaResumen("Neto", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(t.Neto)) },
                new[] { new DetalleTarjeta(FormatoTarjeta.N(t.Recibos) + " recibos") }),
            new TarjetaResumen("Percepciones", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(t.Percepciones)) },
                new[] { new DetalleTarjeta("Otros pagos " + FormatoTarjeta.Pesos(t.OtrosPagos) + " · subsidio causado " + FormatoTarjeta.Pesos(t.Subsidio)) }),
            new TarjetaResumen("Deducciones", new[] { new CifraTarjeta(FormatoTarjeta.Pesos(t.Deducciones)) },
                new[] { new DetalleTarjeta($"ISR {FormatoTarjeta.Pesos(t.IsrRetenido)} · IMSS {FormatoTarjeta.Pesos(t.Imss)} · otras {FormatoTarjeta.Pesos(t.OtrasDeducciones)}") })
        };
    }
}
