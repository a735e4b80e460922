namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// El uso de los valores de nómina: UMA, salario mínimo general o
/// de zona fronteriza y límite de ingresos para el subsidio al empleo, según la
/// fecha del comprobante.
///
/// <para>
/// Valores cargados: UMA diaria $108.57 desde el 1/feb/2024, $113.14 desde el 1/feb/2025, $117.31 desde el 1/feb/2026; salario
/// mínimo general $278.80 desde el 1/ene/2025 y $315.04 desde el 1/ene/2026; salario mínimo de zona fron-
/// teriza $419.88 desde el 1/ene/2025 y $440.87 desde el 1/ene/2026; límite mensual del subsidio $11,492.66
/// desde el 1/ene/2026.
/// </para>
/// <para>
/// Cuando se actualicen los valores, las vigencias nuevas se agregan a cada lista
/// conservando las anteriores.
/// </para>
/// </summary>
public static class ValoresNomina
{
    /// <summary>Valor de la UMA diaria en <paramref name="fecha"/>, o <c>null</c> si no hay valor que cubra ese día.</summary>
    public static decimal? Uma(DateTime fecha) => Vigente(UmaDiaria, fecha);

    /// <summary>Valor diario del salario mínimo en <paramref name="fecha"/>, o <c>null</c> si no hay valor que cubra ese día.</summary>
    public static decimal? SalarioMinimo(DateTime fecha, bool zonaFrontera)
        => Vigente(zonaFrontera ? SalarioMinimoFrontera : SalarioMinimoGeneral, fecha);

    /// <summary>Límite de ingresos mensuales para el subsidio al empleo en <paramref name="fecha"/>, o <c>null</c> si no hay valor que cubra ese día.</summary>
    public static decimal? LimiteSubsidioEmpleo(DateTime fecha) => Vigente(LimiteSubsidioMensual, fecha);

    /// <summary>
    /// Vigente más reciente: es el último cambio que ya estaba en vigor, y rige a lo
    /// más un año desde el día en que entró en vigor. Si no hay valor que cubra el
    /// día, devuelve <c>null</c>.
    /// </summary>
    private static decimal? Vigente(IReadOnlyList<Vigencia> valores, DateTime fecha)
    {
        // The time of day is dropped, so a comprobante issued at any hour of the change day
        // already gets the new value.
        var dia = fecha.Date;
        // The lists need not be sorted, since this picks the latest start on or before the day. If
        // two entries share a start date, the one listed first wins.
        var vigencia = valores.Where(x => x.Desde <= dia).OrderByDescending(x => x.Desde).FirstOrDefault();
        // Each value lapses one year after it starts. The UMA of $117.31 from 1 Feb 2026 covers up
        // to 31 Jan 2027, and from 1 Feb 2027 this returns null until a newer entry is added. Days
        // before the first entry also give null.
        if (vigencia is null || dia >= vigencia.Desde.AddYears(1))
        {
            return null;
        }
        return vigencia.Valor;
    }

    /// <summary>UMA diaria por vigencia. <see cref="Vigencia.Desde"/> es el día en que entra en vigor.</summary>
    public static IReadOnlyList<Vigencia> UmaDiaria { get; } =
    [
        new(new DateTime(2024, 2, 1), 108.57m),
        new(new DateTime(2025, 2, 1), 113.14m),
        new(new DateTime(2026, 2, 1), 117.31m),
    ];

    /// <summary>Salario mínimo general por vigencia.</summary>
    public static IReadOnlyList<Vigencia> SalarioMinimoGeneral { get; } =
    [
        new(new DateTime(2025, 1, 1), 278.80m),
        new(new DateTime(2026, 1, 1), 315.04m),
    ];

    /// <summary>Salario mínimo de la zona fronteriza norte por vigencia.</summary>
    public static IReadOnlyList<Vigencia> SalarioMinimoFrontera { get; } =
    [
        new(new DateTime(2025, 1, 1), 419.88m),
        new(new DateTime(2026, 1, 1), 440.87m),
    ];

    /// <summary>Límite de ingresos mensuales del subsidio al empleo por vigencia.</summary>
    public static IReadOnlyList<Vigencia> LimiteSubsidioMensual { get; } =
    [
        new(new DateTime(2026, 1, 1), 11492.66m),
    ];

    /// <summary>Un valor oficial y la fecha en que entró en vigor.</summary>
    public sealed record Vigencia(DateTime Desde, decimal Valor);
}
