namespace DescargaXML.Core.Infonavit;

/// <summary>
/// Un ejercicio Infonavit corre por bimestres: 1 = ene–feb, 2 = mar–abr, … 6 = nov–dic.
/// </summary>
public static class Bimestres
{
    /// <summary>El bimestre al que pertenece la fecha (1–6).</summary>
    public static int De(DateOnly fecha) => (fecha.Month + 1) / 2;

    // El primer día del bimestre: 1 ene, 1 mar, 1 may, 1 jul, 1 sep, 1 nov — mes impar.
    public static DateOnly Inicio(int ejercicio, int bimestre) => new(ejercicio, (bimestre * 2) - 1, 1);

    // El último día del bimestre: el bimestre dura dos meses completos.
    public static DateOnly Fin(int ejercicio, int bimestre) => Inicio(ejercicio, bimestre).AddMonths(2).AddDays(-1);

    /// <summary>
    /// Both ends count: bimestre 1 of 2024 is 60 days, of 2023 is 59.
    /// </summary>
    public static int Dias(int ejercicio, int bimestre) => Fin(ejercicio, bimestre).DayNumber - Inicio(ejercicio, bimestre).DayNumber + 1;

    /// <summary>
    /// El primer día del bimestre que sigue al de la fecha.
    /// </summary>
    public static DateOnly InicioSiguiente(DateOnly fecha) => Fin(fecha.Year, De(fecha)).AddDays(1);

    /// <summary>
    /// La fecha límite de pago: el día 17 del mes siguiente al bimestre.
    /// </summary>
    public static DateOnly FechaLimitePago(int ejercicio, int bimestre) => Fin(ejercicio, bimestre).AddDays(17);
}
