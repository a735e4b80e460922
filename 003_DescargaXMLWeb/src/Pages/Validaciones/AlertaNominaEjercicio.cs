using System.Globalization;
using DescargaXML.Core.Validaciones.Nomina;

namespace DescargaXML.Web.Pages.Validaciones;

/// <summary>
/// Hallazgo de nómina acompañado del mes del ejercicio en el que se detectó.
/// </summary>
public sealed record HallazgoNominaMes(int Mes, HallazgoNomina Hallazgo);

/// <summary>
/// Resultado de una alerta de nómina consolidado sobre los 12 meses del ejercicio:
/// el detalle por mes se conserva, además de totales y hallazgos agregados para
/// reutilizar los mismos bloques de la vista de un solo mes.
/// </summary>
public sealed record AlertaNominaEjercicio(
    IAlertaNomina Alerta,
    IReadOnlyList<ResultadoAlertaNominaVista> Meses)
{
    /// <summary>
    /// Suma de hallazgos de los meses que sí tienen Valores de Nómina.
    /// </summary>
    public int Total => Meses.Where(m => !m.SinValores).Sum(m => m.Hallazgos.Count);

    /// <summary>
    /// <c>true</c> cuando ningún mes del ejercicio tiene Valores de Nómina.
    /// </summary>
    public bool SinValoresEnTodos => Meses.All(m => m.SinValores);

    /// <summary>
    /// Meses (1-12) sin Valores de Nómina, en orden cronológico.
    /// </summary>
    public IReadOnlyList<int> MesesSinValores =>
        [.. Enumerable.Range(0, Meses.Count).Where(i => Meses[i].SinValores).Select(i => i + 1)];

    /// <summary>
    /// Meses sin Valores de Nómina con su nombre en español, separados por comas.
    /// </summary>
    public string MesesSinValoresTexto =>
        string.Join(", ", MesesSinValores.Select(m => EsMx.DateTimeFormat.GetMonthName(m)));

    /// <summary>
    /// Hallazgos de todos los meses, en orden cronológico por fecha de pago.
    /// </summary>
    public IReadOnlyList<HallazgoNominaMes> Hallazgos =>
        [.. Enumerable.Range(0, Meses.Count)
            .SelectMany(i => Meses[i].Hallazgos.Select(h => new HallazgoNominaMes(i + 1, h)))
            .OrderBy(x => x.Hallazgo.FechaPago)
            .ThenBy(x => x.Hallazgo.Uuid, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Consolida los 12 meses de una alerta a partir de la entrada paralela por mes
    /// en el mismo orden. Produce una instancia por cada alerta del primer mes.
    /// </summary>
    public static IReadOnlyList<AlertaNominaEjercicio> DeLosMeses(
        IReadOnlyList<ResultadoValidacionesNomina> meses)
    {
        // An empty input yields no alerts, because reading meses[0] would throw.
        if (meses.Count == 0)
        {
            return [];
        }

        // Alerts are taken from the first month only. Every month must hold exactly one alert with
        // the same Clave, or Single throws whether it is missing or repeated. The months keep the
        // input order, and month numbers elsewhere come from list position, so meses[0] is
        // reported as month 1.
        return [.. meses[0].Alertas.Select(a0 => new AlertaNominaEjercicio(
            a0.Alerta,
            [.. meses.Select(m => m.Alertas.Single(x => x.Alerta.Clave == a0.Alerta.Clave))]))];
    }

    /// <summary>
    /// es-MX gives Spanish month names, so months 2 and 5 render as "febrero, mayo".
    /// </summary>
    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");
}
