/*
 * Flags receipts of the evaluated month whose other payments add up to more than 10 % of the
 * receipt's net. The sum leaves out the types in TiposExcluidos and any concept that
 * ReglasNomina.EsAjusteAlNeto recognises. The net comes from ReciboNomina.Neto, which already
 * includes every other payment, the excluded ones too. Each flagged receipt yields one finding
 * with the amount, the percentage when the net is positive, and both figures.
 */
using System.Globalization;
using System.Text;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>
/// Alerta 7: Otros pagos mayores al 10 % del neto del recibo. Se excluyen
/// los tipos de otro pago 002, 007 y 008 y el ajuste al neto.
/// </summary>
public sealed class AlertaOtrosPagos : IAlertaNomina
{
    // Tipos de otro pago que no cuentan para el criterio.
    private static readonly string[] TiposExcluidos = ["002", "007", "008"];

    public string Clave => "nomina-otros-pagos";
    public string Nombre => "Otros pagos arriba del 10 % del neto";
    public string Descripcion => "Otros pagos (sin subsidio ni ajuste al " +
        "neto) mayores al 10 % del neto a recibir.";
    public AlcanceAlertaNomina Alcance => AlcanceAlertaNomina.Recibo;

    public ResultadoAlertaNomina Evaluar(ContextoNomina ctx)
    {
        var hallazgos = new List<HallazgoNomina>();

        foreach (var recibo in ctx.DelMes)
        {
            var otros = recibo.Nomina.OtrosPagos
                .Where(o => !TiposExcluidos.Contains(o.TipoOtroPago)
                    && !ReglasNomina.EsAjusteAlNeto(o.Concepto))
                .Sum(o => o.Importe);
            var neto = recibo.Neto;

            // With a zero or negative net, any positive total passes this test. Example: 1,200
            // against a net of 10,000 exceeds the 1,000 limit and reports 12.0 %.
            if (otros <= 0 || otros <= 0.10m * neto) continue;

            var detalle = new StringBuilder();
            detalle.Append($"Otros pagos {ReglasNomina.Pesos(otros)}");
            // The percentage is computed only for a positive net, which avoids dividing a decimal
            // by zero. The invariant culture keeps a dot as the decimal separator.
            if (neto > 0)
                detalle.Append(
                    $", {(otros / neto * 100).ToString("0.0", CultureInfo.InvariantCulture)} % del neto");
            else
                detalle.Append(" sin neto a recibir");

            hallazgos.Add(ReglasNomina.Hallazgo(Clave, recibo, detalle.ToString(),
                new Dictionary<string, decimal>
                {
                    ["OtrosPagos"] = otros,
                    ["Neto"] = neto
                }));
        }

        return new(hallazgos);
    }
}
