/*
 * Builds "Por cobrar" from issued invoices and "Por pagar" from received ones. No invoices on
 * either side yields no cards.
 */
using DescargaXML.Core.Reportes.EstadoCuenta;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

public static class TarjetasEstadoCuenta
{
    public static IReadOnlyList<TarjetaResumen> Armar(ResultadoEstadoCuentaFacturas r)
    {
        if (r.Emitidas.Facturas.Count + r.Recibidas.Facturas.Count == 0)
            return Array.Empty<TarjetaResumen>();

        return new[] { Tarjeta("Por cobrar", r.Emitidas), Tarjeta("Por pagar", r.Recibidas) };
    }

    internal static TarjetaResumen Tarjeta(string titulo, SeccionEstadoCuenta s)
    {
        // Only invoices with a positive balance are counted, while every invoice's balance feeds
        // the per-currency amount. A count of 1 reads "1 factura con saldo".
        int vigentes = s.Facturas.Count(f => f.Saldo > 0);
        return new TarjetaResumen(
            titulo,
            FormatoTarjeta.PorMoneda(s.Facturas.Select(f => (f.Moneda, f.Saldo))),
            new[] { new DetalleTarjeta(
                FormatoTarjeta.N(vigentes) + " " + (vigentes == 1 ? "factura" : "facturas") + " con saldo") });
    }
}
