using DescargaXML.Core.Reportes.Anticipos;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

/// <summary>
/// Arma las tarjetas de la pantalla Anticipos a partir del resultado del reporte. Comparte las
/// convenciones de las tarjetas 1 y 2.
/// </summary>
public static class TarjetasAnticipos
{
    /// <summary>Orden fijo de las cinco categorías dentro de la tarjeta "Por estado".</summary>
    private static readonly EstadoAnticipo[] Orden =
    {
        EstadoAnticipo.SinAplicar, EstadoAnticipo.FaltaEgreso, EstadoAnticipo.AplicadoParcialmente,
        EstadoAnticipo.ImportesNoCuadran, EstadoAnticipo.Cerrado
    };

    public static IReadOnlyList<TarjetaResumen> Armar(ResultadoAnticipos r)
    {
        // 'todos' nunca incluye el conteo de anticipos no descargados: cada nivel resume sus
        // anticipos.
        var todos = r.Emitidas.Anticipos.Concat(r.Recibidas.Anticipos).ToList();
        int sinNivelE = r.Emitidas.SinAnticipo.Count;
        int sinNivelR = r.Recibidas.SinAnticipo.Count;

        // With nothing on either side the screen gets no cards at all, not cards full of zeros.
        if (todos.Count == 0 && sinNivelE + sinNivelR == 0)
            return [];

        var tarjetas = new List<TarjetaResumen>();

        // Only the two cards built from advances depend on this. The not-downloaded card below can
        // still appear alone.
        if (todos.Count > 0)
        {
            // A side with no advances adds no detail lines. Without the check, PorMoneda would add
            // a zero MXN line for that side. Example line: "Emitidos $1,200.00 USD".
            IEnumerable<DetalleTarjeta> Lado(string nombre, SeccionAnticipos s)
                => s.Anticipos.Count == 0
                    ? []
                    : FormatoTarjeta.PorMoneda(s.Anticipos.Select(a => (a.Moneda, a.Saldo)))
                        .Select(g => new DetalleTarjeta($"{nombre} {g.Texto} {g.Etiqueta}"));

            // T11.1: saldo por aplicar, con su desglose por lado.
            tarjetas.Add(new TarjetaResumen(
                Titulo: "Saldo por aplicar",
                Cifras:
                [
                    new CifraTarjeta(
                        FormatoTarjeta.N(todos.Count(a => a.Saldo > 0m)),
                        "con saldo")
                ],
                Detalle: Lado("Emitidos", r.Emitidas).Concat(Lado("Recibidos", r.Recibidas)).ToList()));

            // T11.3: conteo total y desglose por estado.
            var porEstado = Orden
                .Select(e => (Estado: e, N: todos.Count(a => a.Estado == e)))
                .Where(x => x.N > 0)
                .Select(x => new DetalleTarjeta(
                    $"{NombresAnticipo.Estado(x.Estado)}: {FormatoTarjeta.N(x.N)}"))
                .ToList();

            // The headline counts every advance. The details list only states with at least one
            // advance, in the fixed Orden.
            tarjetas.Add(new TarjetaResumen(
                Titulo: "Por estado",
                Cifras: [new CifraTarjeta(FormatoTarjeta.N(todos.Count), null)],
                Detalle: porEstado));
        }

        // T11.5: aviso de anticipos no descargados, con enlace a la tabla de cada lado que tenga dato.
        if (sinNivelE + sinNivelR > 0)
        {
            // Con dato en ambos lados, un renglón por lado; con dato en uno solo, un único "Ver".
            var ver = new List<DetalleTarjeta>();
            // Both sides have data, so each gets its own link.
            if (sinNivelE > 0 && sinNivelR > 0)
            {
                ver.Add(new DetalleTarjeta("Ver emitidas", "#sin-anticipo-e"));
                ver.Add(new DetalleTarjeta("Ver recibidas", "#sin-anticipo-r"));
            }
            else
            {
                // Only one side has data here, so the single link points to that side's table.
                ver.Add(new DetalleTarjeta("Ver", sinNivelE > 0 ? "#sin-anticipo-e" : "#sin-anticipo-r"));
            }
            tarjetas.Add(new TarjetaResumen(
                Titulo: "Anticipo no descargado",
                Cifras: [new CifraTarjeta(FormatoTarjeta.N(sinNivelE + sinNivelR), null)],
                Detalle: ver));
        }

        return tarjetas;
    }
}
