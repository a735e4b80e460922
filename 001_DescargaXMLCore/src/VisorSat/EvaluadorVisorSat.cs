namespace DescargaXML.Core.VisorSat;

/// <summary>
/// Funciones puras para calcular los indicadores del Visor SAT a partir de los datos cargados, sin tocar base de
/// datos ni archivos.
/// </summary>
public static class EvaluadorVisorSat
{
    /// <summary>
    /// Día en que vence el entero del ISR retenido de un mes: el día 17 del mes siguiente, corrido al lunes si cae
    /// en fin de semana.
    /// </summary>
    public static DateOnly VencimientoIsr(int ejercicio, int mes)
    {
        // The first of the month plus one month plus 16 days lands on the 17th. Month 12 rolls
        // into January of the next year. A month outside 1–12 makes DateOnly throw.
        var pago = new DateOnly(ejercicio, mes, 1).AddMonths(1).AddDays(16);
        return pago.DayOfWeek switch
        {
            DayOfWeek.Sunday   => pago.AddDays(1),
            DayOfWeek.Saturday => pago.AddDays(2),
            _ => pago,
        };
    }

    /// <summary>
    /// Lo retenido menos lo enterado. Positivo cuando falta enterar ISR; negativo cuando se enteró de más.
    /// </summary>
    public static decimal DiferenciaIsr(MesNominaLeido m) => DiferenciaIsr(m.IsrRetenido, m.IsrEnteradoSalarios, m.IsrEnteradoAsimilados);

    public static decimal DiferenciaIsr(decimal retenido, decimal enteradoSalarios, decimal enteradoAsimilados) =>
        retenido - (enteradoSalarios + enteradoAsimilados);

    /// <summary>
    /// Si ya pasó el vencimiento de un mes que todavía tiene ISR por enterar (una diferencia de más de un peso).
    /// </summary>
    public static bool HayPendienteIsr(int ejercicio, int mes, decimal diferencia, DateOnly hoyMexico)
    {
        // Overpayments and shortfalls of up to one peso never count as pending.
        if (diferencia <= 1m)
            return false;
        // Strictly after the due date, so on the due day itself nothing is pending yet.
        return hoyMexico > VencimientoIsr(ejercicio, mes);
    }
}
