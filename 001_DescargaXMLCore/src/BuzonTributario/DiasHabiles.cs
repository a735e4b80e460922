namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Aritmética de plazos con días INHÁBILES: se camina día por día y solo se cuentan
/// los días hábiles del calendario.
/// </summary>
public static class DiasHabiles
{
    /// <summary>
    /// Devuelve <paramref name="fecha"/> más <paramref name="dias"/> HÁBILES del
    /// <paramref name="calendario"/>. Si <paramref name="dias"/> no es positivo, devuelve
    /// la misma fecha.
    /// </summary>
    public static DateOnly Sumar(DateOnly fecha, int dias, CalendarioInhabiles calendario)
    {
        // A zero or negative count returns the same date. It never steps backward.
        if (dias <= 0)
        {
            return fecha;
        }

        var actual = fecha;
        var contados = 0;
        while (contados < dias)
        {
            // The date moves forward before the check, so the starting date never counts, even
            // when it is a working day.
            actual = actual.AddDays(1);
            if (calendario.EsHabil(actual))
            {
                contados++;
            }
        }
        return actual;
    }

    /// <summary>Variante con el calendario actual.</summary>
    public static DateOnly Sumar(DateOnly fecha, int dias) =>
        Sumar(fecha, dias, CalendarioInhabiles.Actual);
}
