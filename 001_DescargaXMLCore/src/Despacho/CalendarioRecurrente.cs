using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Despacho;

/// <summary>
/// CalendarioRecurrente. Reglas de las tareas recurrentes de despacho: las valida, las describe y
/// calcula sus vencimientos. Puro: calcula fechas, sin base de datos ni reloj.
/// </summary>
public static class CalendarioRecurrente
{
    /// <summary>
    /// Returns null when the rule is valid, otherwise the message to show. Quincenal needs neither
    /// day nor month.
    /// </summary>
    public static string? Validar(RecurrenteDespacho r) => r.Frecuencia switch
    {
        FrecuenciaRecurrente.Semanal => !r.DiaSemana.HasValue || !Enum.IsDefined(r.DiaSemana.Value)
            ? "Elige el día de la semana."
            : null,
        FrecuenciaRecurrente.Quincenal => null,
        FrecuenciaRecurrente.Mensual => r.Dia is not (>= 1 and <= 31) ? "El día debe ser de 1 a 31." : null,
        FrecuenciaRecurrente.Bimestral or FrecuenciaRecurrente.Trimestral or FrecuenciaRecurrente.Anual
            => r.Dia is not (>= 1 and <= 31) ? "El día debe ser de 1 a 31."
                : r.MesInicio is not (>= 1 and <= 12) ? "Elige el mes."
                : null,
        _ => "Elige la frecuencia.",
    };

    /// <summary>
    /// Expects a rule that passes Validar, because the null-forgiving reads assume its fields are
    /// set.
    /// </summary>
    public static string Describir(RecurrenteDespacho r) => r.Frecuencia switch
    {
        FrecuenciaRecurrente.Semanal => "Semanal, cada " + DiasSemana[(int)r.DiaSemana!.Value],
        FrecuenciaRecurrente.Quincenal => "Quincenal, días 15 y último",
        FrecuenciaRecurrente.Mensual => $"Mensual, día {r.Dia}",
        FrecuenciaRecurrente.Bimestral => $"Bimestral, día {r.Dia} desde {VentanaPendientes.NombreMes(r.MesInicio!.Value)}",
        FrecuenciaRecurrente.Trimestral => $"Trimestral, día {r.Dia} desde {VentanaPendientes.NombreMes(r.MesInicio!.Value)}",
        FrecuenciaRecurrente.Anual => $"Anual, {r.Dia} de {VentanaPendientes.NombreMes(r.MesInicio!.Value)}",
        _ => "",
    };

    /// <summary>
    /// Indexed by the DayOfWeek value with Sunday as 0. Validar keeps that value within 0–6.
    /// </summary>
    private static readonly string[] DiasSemana =
        { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };

    /// <summary>Vencimientos de la regla entre dos fechas, ambas inclusivas. Una regla inválida no
    /// da ninguno.</summary>
    public static IEnumerable<DateOnly> Vencimientos(RecurrenteDespacho r, DateOnly desde, DateOnly hasta)
    {
        if (hasta < desde || Validar(r) is not null) yield break;
        if (r.Frecuencia == FrecuenciaRecurrente.Semanal)
        {
            // Gives the first matching weekday on or after desde, and the +7 keeps the offset
            // non-negative. Wednesday desde with a Monday rule: (1 - 3 + 7) % 7 = 5 days later.
            var primero = desde.AddDays((((int)r.DiaSemana!.Value) - (int)desde.DayOfWeek + 7) % 7);
            for (var d = primero; d <= hasta; d = d.AddDays(7)) yield return d;
            yield break;
        }
        // Starts on the 1st so the month of desde is visited, and the range check below drops the
        // earlier dates.
        var mes = new DateOnly(desde.Year, desde.Month, 1);
        while (mes <= hasta)
        {
            foreach (var d in EnMes(r, mes.Year, mes.Month)) if (d >= desde && d <= hasta) yield return d;
            mes = mes.AddMonths(1);
        }
    }

    /// <summary>El siguiente vencimiento a partir de hoy, o null si la regla no tiene alguno en el
    /// año.</summary>
    public static DateOnly? Siguiente(RecurrenteDespacho r, DateOnly hoy)
    {
        foreach (var d in Vencimientos(r, hoy, hoy.AddYears(1))) return d;
        return null;
    }

    /// <summary>Fechas de la regla dentro de un mes. Un día mayor que el último del mes cae en el último.</summary>
    private static IEnumerable<DateOnly> EnMes(RecurrenteDespacho r, int anio, int mes)
    {
        var ultimo = DateTime.DaysInMonth(anio, mes);
        // Clamps the day to the month's length: Dia 31 in February 2025 gives the 28th.
        DateOnly Dia() => new DateOnly(anio, mes, Math.Min(r.Dia!.Value, ultimo));
        switch (r.Frecuencia)
        {
            case FrecuenciaRecurrente.Quincenal:
                yield return new DateOnly(anio, mes, 15);
                yield return new DateOnly(anio, mes, ultimo);
                break;
            case FrecuenciaRecurrente.Mensual:
                yield return Dia();
                break;
            case FrecuenciaRecurrente.Bimestral or FrecuenciaRecurrente.Trimestral:
                var paso = r.Frecuencia == FrecuenciaRecurrente.Bimestral ? 2 : 3;
                // C# % keeps the sign of the left operand, so paso is added back. With MesInicio
                // 11 and a quarterly rule in January: (1 - 11) % 3 = -1, plus 3 = 2, so no due
                // date.
                if (((mes - r.MesInicio!.Value) % paso + paso) % paso == 0) yield return Dia();
                break;
            case FrecuenciaRecurrente.Anual:
                if (mes == r.MesInicio) yield return Dia();
                break;
        }
    }
}
