namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Días hábiles para los plazos fiscales: inhábil es sábado, domingo o festivo (los del
/// SAT, los legales fijos y los adicionales que se den).
/// </summary>
public sealed class CalendarioInhabiles
{
    private readonly HashSet<DateOnly> _adicionales;

    public CalendarioInhabiles(IEnumerable<DateOnly>? adicionales = null)
        => _adicionales = new(DiasInhabilesSat.Todos.Concat(adicionales ?? []));

    public bool EsHabil(DateOnly dia)
        => dia.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !EsFestivo(dia);

    /// <summary>
    /// Inhábiles del SAT completados con los legales del año, sin días adicionales.
    /// </summary>
    public static CalendarioInhabiles Actual { get; } = new();

    public bool EsFestivo(DateOnly dia)
        => _adicionales.Contains(dia) || FestivosFijos(dia.Year).Contains(dia);

    /// <summary>
    /// Legales fijos: 1-ene, 1-may y 5-may, 16-sep, Navidad, los tres lunes con cambio de
    /// fecha (primero de febrero, tercero de marzo, tercero de noviembre) y el 1 de octubre
    /// de los años de relevo presidencial.
    /// </summary>
    public static IReadOnlyList<DateOnly> FestivosFijos(int anio)
    {
        List<DateOnly> dias =
        [
            new(anio, 1, 1),
            NesimoLunes(anio, 2, 1),
            NesimoLunes(anio, 3, 3),
            new(anio, 5, 1),
            new(anio, 5, 5),                            // Batalla de Puebla
            new(anio, 9, 16),
            NesimoLunes(anio, 11, 3),
            new(anio, 12, 25),
        ];
        // This matches 2024, 2030, 2036 and so on. Years before 2024 never get 1 October.
        if (anio >= 2024 && (anio - 2024) % 6 == 0)
            dias.Add(new(anio, 10, 1)); // toma de posesión cada seis años

        return dias;
    }

    private static DateOnly NesimoLunes(int anio, int mes, int n)
    {
        var dia = new DateOnly(anio, mes, 1);
        while (dia.DayOfWeek != DayOfWeek.Monday) dia = dia.AddDays(1);
        // February 2025 begins on a Saturday, so its first Monday is the 3rd. The third Monday of
        // March 2025 is the 17th.
        return dia.AddDays(7 * (n - 1));
    }
}
