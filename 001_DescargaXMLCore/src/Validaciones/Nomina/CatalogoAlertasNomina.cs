/*
 * Holds one fixed list of the payroll alerts, whose order sets the order of report output, and
 * finds an alert by its key. The three annual exemption checks share the AlertaExentoAnual class
 * and differ only in key, texts, perception type and cap multiplier. Each key in the list is
 * distinct, so a lookup reaches exactly one alert.
 */
namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Catálogo de alertas de nómina. El orden define el orden de salida de los
/// reportes.
/// </summary>
public static class CatalogoAlertasNomina
{
    public static IReadOnlyList<IAlertaNomina> Todas { get; } =
    [
        new AlertaAjusteNeto(),
        new AlertaHorasExtra(),
        new AlertaOtrosPagos(),
        new AlertaSalarioMinimo(),
        new AlertaExentoHorasExtra(),
        new AlertaPrimaDominical(),
        new AlertaExentoAnual("nomina-aguinaldo",
            "Aguinaldo exento arriba de 30 UMA",
            "Aguinaldo exento acumulado del año por encima de 30 UMA, o " +
            "gravado con el exento por debajo del tope.",
            tipoPercepcion: "002", topeVeces: 30m),
        new AlertaExentoAnual("nomina-prima-vacacional",
            "Prima vacacional exenta arriba de 15 UMA",
            "Prima vacacional exenta acumulada del año por encima de 15 UMA, " +
            "o gravada con el exento por debajo del tope.",
            tipoPercepcion: "021", topeVeces: 15m),
        new AlertaExentoAnual("nomina-ptu",
            "PTU exenta arriba de 15 UMA",
            "PTU exenta acumulada del año por encima de 15 UMA, o gravada con " +
            "el exento por debajo del tope.",
            tipoPercepcion: "003", topeVeces: 15m),
        new AlertaSubsidioMes()
    ];

    /// <summary>
    /// Keys are compared with exact, case-sensitive equality, and null is returned when no alert
    /// matches.
    /// </summary>
    public static IAlertaNomina? Buscar(string clave)
        => Todas.FirstOrDefault(a => a.Clave == clave);
}
