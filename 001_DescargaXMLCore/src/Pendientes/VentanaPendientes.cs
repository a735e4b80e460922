using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Horizonte temporal de la pantalla Pendientes.
/// <para>
/// Operar pendientes de meses o ejercicios cerrados los marca todos como «vencidos» a la vez y
/// pide pausarlos en bloque. La pantalla muestra el ejercicio en curso y el anterior. Sin borrar
/// ni cerrar nada: la base se queda completa y cada ejercicio sigue siendo consultable.
/// </para>
/// </summary>
public static class VentanaPendientes
{
    /// <summary>Hoy en hora de México (CDMX). El catálogo, igual que el SAT, cuenta todo en hora de México.</summary>
    public static DateOnly HoyMexico(TimeProvider reloj) =>
        DateOnly.FromDateTime(HoraMexico.DesdeUtc(reloj.GetUtcNow().UtcDateTime));

    /// <summary>El primer ejercicio que está en pantalla: el anterior al actual.</summary>
    public static int PrimerEjercicio(DateOnly hoy) => hoy.Year - 1;

    /// <summary>
    /// Si un ejercicio está dentro de la ventana.
    /// Un pendiente sin ejercicio (error técnico, recordatorio manual) no identifica ninguno y
    /// siempre queda dentro.
    /// </summary>
    public static bool Dentro(int? ejercicio, DateOnly hoy) =>
        ejercicio is null || (ejercicio ?? 0) >= PrimerEjercicio(hoy);

    /// <summary>Nombre del mes en español, para los encabezados de grupo.</summary>
    public static string NombreMes(int mes) => Meses[mes - 1];

    /// <summary>
    /// Indexed by month minus one, so NombreMes accepts only 1 to 12; any other value throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] Meses =
        ["enero", "febrero", "marzo", "abril", "mayo", "junio",
         "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];

    /// <summary>Un instante en UTC llevado al día en México que representa.</summary>
    public static DateOnly FechaMexico(DateTime utc) =>
        DateOnly.FromDateTime(HoraMexico.DesdeUtc(utc));

    /// <summary>
    /// El día 17 del mes siguiente al de la fecha.
    /// </summary>
    /// <remarks>
    /// En diciembre el mes siguiente es enero y el ejercicio también cambia.
    /// </remarks>
    public static DateOnly Dia17DelMesSiguiente(DateOnly fecha)
    {
        // Starting from day 1 means AddMonths never has to clamp a 29th–31st. For example, 15 Dec
        // 2024 becomes 1 Jan 2025, so the year rolls over together with the month.
        var primerDiaSiguiente = new DateOnly(fecha.Year, fecha.Month, 1).AddMonths(1);
        // Every month has a day 17, so this never throws.
        return new DateOnly(primerDiaSiguiente.Year, primerDiaSiguiente.Month, 17);
    }
}
