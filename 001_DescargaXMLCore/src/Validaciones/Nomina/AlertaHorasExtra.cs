/*
 * Checks each receipt paid in the evaluated month for excess overtime and produces at most one
 * finding per receipt. It collects the HorasExtra entries of every perception that
 * ReglasNomina.EsHorasExtra accepts. It then sums the hours of type "01" and "02" separately and
 * compares the first sum with 9 hours times the weeks that ReglasNomina.Semanas gives for the pay
 * period. When both problems occur, they share one finding, joined by a semicolon.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Alerta 6: HorasExtra acumuladas del recibo por encima de lo permitido:
/// cualquier hora triple se alerta, y las dobles se alertan cuando pasan de
/// 9 por semana del periodo de pago.
/// </summary>
public sealed class AlertaHorasExtra : IAlertaNomina
{
    public string Clave => "nomina-horas-extra";
    public string Nombre => "Horas extra arriba del tope semanal";
    public string Descripcion => "Horas extra triples, o dobles por encima " +
        "de 9 por semana del periodo de pago.";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.Recibo;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();

        foreach (var recibo in ctx.DelMes)
        {
            var horas = recibo.Nomina.Percepciones
                .Where(ReglasNomina.EsHorasExtra)
                .SelectMany(p => p.HorasExtra ?? [])
                .ToList();

            var dobles = horas.Where(h => h.TipoHoras == "01").Sum(h => h.Horas);
            var triples = horas.Where(h => h.TipoHoras == "02").Sum(h => h.Horas);
            // Example: if Semanas returns 2, the cap is 18, so 20 hours of type "01" alert and
            // exactly 18 do not.
            var tope = 9m * ReglasNomina.Semanas(recibo.Nomina);

            var problemas = new List<string>();
            // Any positive triple total alerts, with no cap at all.
            if (triples > 0)
                problemas.Add($"{ReglasNomina.Numero(triples)} horas extra triples");
            if (dobles > tope)
                problemas.Add($"{ReglasNomina.Numero(dobles)} horas dobles, " +
                    $"tope de {ReglasNomina.Numero(tope)} del periodo");

            if (problemas.Count > 0)
                hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo,
                    string.Join("; ", problemas), new Dictionary<string, decimal>
                    {
                        ["HorasTriples"] = triples,
                        ["HorasDobles"] = dobles,
                        ["Tope"] = tope
                    }));
        }

        return new(hallazgos);
    }
}
