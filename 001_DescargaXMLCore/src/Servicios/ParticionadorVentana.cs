namespace DescargaXML.Core.Servicios;

/// <summary>Sub-ventana de fechas de una solicitud (AOF-08).</summary>
public sealed record VentanaFecha(DateTime Desde, DateTime Hasta);

/// <summary>
/// Parte una ventana solicitada por el usuario en sub-ventanas con ≤2000 comprobantes cada una,
/// acortándola por la mitad hasta que cabe (AOF-08). Una ventana de un solo día ya no se parte.
/// </summary>
public static class ParticionadorVentana
{
    public const int MaximoPorSolicitud = 2000;

    /// <summary>
    /// Cuenta las fechas que caen en la ventana; si pasan de <see cref="MaximoPorSolicitud"/> y la
    /// ventana abarca más de un día, la parte por la mitad y repite con cada mitad.
    /// </summary>
    public static IReadOnlyList<VentanaFecha> Particionar(
        DateTime desde, DateTime hasta, IReadOnlyList<DateTime> fechasOrdenables)
    {
        // Both bounds are inclusive, so dates equal to desde or hasta count.
        int cuantos = fechasOrdenables.Count(f => f >= desde && f <= hasta);
        // A single-day window is returned as is, even above the limit, because it cannot be
        // halved.
        if (cuantos <= MaximoPorSolicitud || desde.Date == hasta.Date)
            return new[] { new VentanaFecha(desde, hasta) };

        // Mitad por días (no por ticks): los bordes caen en el cambio de día y la aritmética es trivial.
        int diasTotales = (hasta.Date - desde.Date).Days;
        // Example: day 1 to day 10 gives 9 days and a midpoint of day 5, so the halves are days
        // 1–5 and 6–10.
        var mitad = desde.Date.AddDays(diasTotales / 2);
        var resultado = new List<VentanaFecha>();
        resultado.AddRange(Particionar(desde, mitad.AddDays(1).AddSeconds(-1), fechasOrdenables));
        resultado.AddRange(Particionar(mitad.AddDays(1), hasta, fechasOrdenables));
        return resultado;
    }
}
