namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Días inhábiles que publica el SAT. NO son iguales al calendario oficial: el SAT hace
/// receso por fin de año (18 al 31 de diciembre).
/// </summary>
public static class DiasInhabilesSat
{
    /// <summary>Días inhábiles por año.</summary>
    public static IReadOnlyDictionary<int, DateOnly[]> PorAnio { get; } =
        new Dictionary<int, DateOnly[]>
        {
            // Receso por fin de año.
            [2025] = Rango(new DateOnly(2025, 12, 18), new DateOnly(2025, 12, 31)),
            [2026] =
            [
                new DateOnly(2026, 1, 1),  // Año Nuevo
                new DateOnly(2026, 1, 2),  // Inicio de receso
                new DateOnly(2026, 4, 2),  // Jueves Santo
                new DateOnly(2026, 4, 3),  // Viernes Santo
                .. Rango(new DateOnly(2026, 7, 20), new DateOnly(2026, 7, 31)), // Vacacional de verano
            ],
        };

    /// <summary>Todos los días, aplanados.</summary>
    public static IEnumerable<DateOnly> Todos => PorAnio.Values.SelectMany(d => d);

    /// <summary>
    /// Returns every date from desde through hasta, both ends included, so December 18 to 31 gives
    /// 14 dates. If hasta is before desde, the array is empty.
    /// </summary>
    private static DateOnly[] Rango(DateOnly desde, DateOnly hasta)
    {
        var lista = new List<DateOnly>();
        for (var d = desde; d <= hasta; d = d.AddDays(1))
        {
            lista.Add(d);
        }
        return lista.ToArray();
    }
}
