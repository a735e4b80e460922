namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Zona horaria de México (CST), la misma que marca la fecha de emisión
/// de todos los CFDI.
/// </summary>
public static class HoraMexico
{
    /// <summary>
    /// Zona "Central Standard Time (Mexico)".
    /// </summary>
    public static TimeZoneInfo Zona { get; } =
        TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time (Mexico)");

    /// <summary>
    /// SpecifyKind relabels the value without shifting it, so a Local or Unspecified input is read
    /// as if it were already UTC.
    /// </summary>
    public static DateTime DesdeUtc(DateTime utc)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zona);

    /// <summary>Inversa de <see cref="DesdeUtc"/>, para alinear cortes con la BD.</summary>
    public static DateTime HaciaUtc(DateTime local)
        => TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Zona);

    /// <summary>
    /// Límites UTC del mes en curso según el calendario de México.
    /// </summary>
    public static (DateTime InicioUtc, DateTime FinUtc) MesEnCursoUtc(DateTime ahoraUtc)
    {
        // Month boundaries follow the Mexico calendar: early on the first day in UTC, local time
        // can still be in the previous month.
        var local = DesdeUtc(ahoraUtc);
        // Kind is Unspecified so ConvertTimeToUtc reads the value in Zona. A Local kind would
        // throw when Zona is not the machine's zone.
        var primero = new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        return (
            TimeZoneInfo.ConvertTimeToUtc(primero, Zona),
            TimeZoneInfo.ConvertTimeToUtc(primero.AddMonths(1), Zona));
    }

    /// <summary>
    /// Clave numérica del mes en horario de México (año *100 + mes).
    /// </summary>
    public static int ClaveMes(DateTime utc)
    {
        var local = DesdeUtc(utc);
        // For example, July 2024 in Mexico gives 2024 * 100 + 7 = 202407.
        return local.Year * 100 + local.Month;
    }

    /// <summary>
    /// Cuántos días tiene el mes de esa fecha según el reloj de México.
    /// </summary>
    public static int UltimoDiaDelMes(DateTime utc)
    {
        var local = DesdeUtc(utc);
        return DateTime.DaysInMonth(local.Year, local.Month);
    }
}
