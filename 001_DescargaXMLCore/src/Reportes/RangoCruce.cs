namespace DescargaXML.Core.Reportes;

/// <summary>
/// Rango de periodos que se cruza contra la base de XML (CFDI), expresado con
/// <c>int AnioDesde, MesDesde, AnioHasta, MesHasta</c>.
/// </summary>
/// <param name="AnioDesde">Ejercicio inicial, a cuatro dígitos.</param>
/// <param name="MesDesde">Periodo inicial, de 1 a 12.</param>
/// <param name="AnioHasta">Ejercicio final, a cuatro dígitos.</param>
/// <param name="MesHasta">Periodo final, de 1 a 12.</param>
public readonly record struct RangoCruce(int AnioDesde, int MesDesde, int AnioHasta, int MesHasta)
{
    /// <summary>Mayor número de mensualidades que comprende un rango.</summary>
    public const int MaximoMeses = 12;

    /// <summary>Rango de un solo mes.</summary>
    public static RangoCruce DeUnMes(int anio, int mes) => new(anio, mes, anio, mes);

    /// <summary>
    /// Cierto cuando los meses y ejercicios están en rango y el rango comprende
    /// entre una y <see cref="MaximoMeses"/> mensualidades, con el inicio no posterior al fin.
    /// </summary>
    public bool EsValido => MesDesde is >= 1 and <= MaximoMeses
        && MesHasta is >= 1 and <= MaximoMeses
        && AnioDesde is >= 1 and <= 9999
        && AnioHasta is >= 1 and <= 9999
        && Meses is >= 1 and <= MaximoMeses;

    /// <summary>Número de mensualidades que comprende el rango.</summary>
    public int Meses => ((AnioHasta - AnioDesde) * MaximoMeses) + MesHasta - MesDesde + 1;

    /// <summary>Primer día del periodo inicial.</summary>
    public DateTime Inicio => new(AnioDesde, MesDesde, 1);

    /// <summary>Último día del periodo final.</summary>
    public DateTime FinInclusivo => new(AnioHasta, MesHasta, DateTime.DaysInMonth(AnioHasta, MesHasta));

    /// <summary>Cada mensualidad del rango, en orden cronológico.</summary>
    public IEnumerable<(int Anio, int Mes)> Mensualidades()
    {
        var anio = AnioDesde;
        var mes = MesDesde;
        // Loops for Meses steps instead of comparing with the end, so a range that starts after it
        // ends yields nothing. For example, 2024-11..2025-02 gives (1*12)+2-11+1 = 4 months.
        for (var i = 0; i < Meses; i++)
        {
            yield return (anio, mes);
            // After December the month goes back to January and the year goes up by one.
            if (++mes > MaximoMeses)
            {
                mes = 1;
                anio++;
            }
        }
    }

    /// <summary>
    /// Pads years to four digits and months to two, for example "2024-11..2025-02".
    /// </summary>
    public override string ToString() => $"{AnioDesde:D4}-{MesDesde:D2}..{AnioHasta:D4}-{MesHasta:D2}";
}
