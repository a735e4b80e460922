/*
 * For each PUE income CFDI, looks up the payment rows ctx.PagosDe returns for its UUID. When any
 * exist, it reports the invoice, naming the first REP UUID and a count of the rest, and attaches
 * the rows as related documents.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Factura PUE que aparece pagada en un complemento de pago.</summary>
public sealed class ValidacionPueConRep : ValidacionCfdi
{
    public override string Clave => "pue-con-rep";
    public override string Nombre => "Ingreso PUE con CFDI de pago relacionados";
    public override string Descripcion => "Factura PUE que aparece pagada en un complemento de pago";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var c in Vigentes(ctx).Where(c => c.Tipo == "I" && Es(c.MetodoPago, "PUE")))
        {
            var pagos = ctx.PagosDe(c.Uuid);
            // REP UUIDs are deduplicated ignoring case, so several rows from one REP count once;
            // reps[0] is the first in row order, not sorted.
            var reps = pagos.Select(p => p.RepUuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (reps.Count == 0)
                continue;
            // With three distinct REPs the text ends "{first} y 2 más"; with one, the suffix is
            // empty.
            var mas = reps.Count > 1 ? $" y {reps.Count - 1} más" : "";
            yield return Hallazgo(c, $"Pagada con el REP {Corto(reps[0])}{mas}",
                DocumentosRelacionados.RenglonesPago(pagos, "REP que la paga"));
        }
    }
}
