/*
 * Turns per-currency accounting rows into three summary cards. They show the percentage booked,
 * the unbooked count with amounts per currency plus a link, and the booked totals per currency.
 * Empty input yields no cards.
 */
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

public static class TarjetasContabilizacion
{
    public static IReadOnlyList<TarjetaResumen> Armar(
        IReadOnlyList<ResumenContabilizacion> resumen,
        string? urlNoContabilizados)
    {
        if (resumen.Count == 0) return Array.Empty<TarjetaResumen>();

        // Counts are summed across every currency row, so the percentage and the "X de Y" detail
        // span all currencies together.
        int si = resumen.Sum(r => r.Contabilizados), no = resumen.Sum(r => r.NoContabilizados);

        // Local helper that pairs each row's currency with the chosen amount, formats them through
        // PorMoneda and joins text and label into one detail line.
        IEnumerable<DetalleTarjeta> DetallesPorMoneda(Func<ResumenContabilizacion, decimal> monto) =>
            FormatoTarjeta.PorMoneda(resumen.Select(r => (r.Moneda, monto(r))))
                .Select(x => new DetalleTarjeta(x.Texto + " " + x.Etiqueta));

        return new[]
        {
            new TarjetaResumen("Contabilizados",
                new[] { new CifraTarjeta(FormatoTarjeta.Porcentaje(si, si + no), "contabilizado") },
                new[] { new DetalleTarjeta(FormatoTarjeta.N(si) + " de " + FormatoTarjeta.N(si + no), null) }),
            new TarjetaResumen("No contabilizados",
                new[] { new CifraTarjeta(FormatoTarjeta.N(no)) },
                DetallesPorMoneda(r => r.TotalNoContabilizado).Concat(
                    no > 0 ? new[] { new DetalleTarjeta("Ver", urlNoContabilizados) } : Array.Empty<DetalleTarjeta>()).ToList()),
            new TarjetaResumen("Total contabilizado",
                FormatoTarjeta.PorMoneda(resumen.Select(r => (r.Moneda, r.TotalContabilizado))),
                Array.Empty<DetalleTarjeta>())
        };
    }
}
