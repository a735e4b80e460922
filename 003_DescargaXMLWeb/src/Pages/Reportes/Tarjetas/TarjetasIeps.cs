/*
 * Builds one card per side that has any CFDI with IEPS, Emitidos before Recibidos. It returns
 * zero, one or two cards.
 */
using DescargaXML.Core.Reportes.Ieps;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

public static class TarjetasIeps
{
    public static IReadOnlyList<TarjetaResumen> Armar(ResultadoRevisionIeps r)
    {
        var cuadro = new List<TarjetaResumen>();
        if (r.Emitidas.Totales.Cuantos > 0) cuadro.Add(Lado("Emitidos", r.Emitidas.Totales));
        if (r.Recibidas.Totales.Cuantos > 0) cuadro.Add(Lado("Recibidos", r.Recibidas.Totales));
        return cuadro;
    }

    /// <summary>
    /// The headline is the CFDI count. The details give correct and erroneous counts and the MXN
    /// IVA difference summed over the erroneous ones.
    /// </summary>
    private static TarjetaResumen Lado(string nombre, TotalesRevisionIeps t)
    {
        var detalles = new List<DetalleTarjeta>
        {
            new("Correctos: " + FormatoTarjeta.N(t.Correctos)),
            new("Con error: " + FormatoTarjeta.N(t.ConError)),
            new("Diferencia de IVA en los que tienen error: " + FormatoTarjeta.Pesos(t.SumaDiferenciaIvaMxn))
        };
        // "Sin detalle" appears only when some CFDI lacked detail, so the card has three or four
        // detail lines.
        if (t.SinDetalle > 0) detalles.Add(new("Sin detalle: " + FormatoTarjeta.N(t.SinDetalle)));

        return new TarjetaResumen(nombre,
            new[] { new CifraTarjeta(FormatoTarjeta.N(t.Cuantos), "CFDI con IEPS") },
            detalles);
    }
}
