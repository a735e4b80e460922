/*
 * For each payment CFDI (Tipo "P"), collects the distinct payment dates that fall on a later
 * calendar day than the CFDI's own date. It emits one finding per REP that lists those dates in
 * ascending order. Payment rows without a date are ignored.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>El complemento ampara un pago con fecha posterior a su emisión.</summary>
public sealed class ValidacionPagoFuturo : ValidacionCfdi
{
    public override string Clave => "pago-futuro";
    public override string Nombre => "Fecha de pago posterior a la emisión";
    public override string Descripcion => "El complemento ampara un pago con fecha posterior a su emisión";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var rep in Vigentes(ctx).Where(c => c.Tipo == "P"))
        {
            // Only the Date parts are compared, so a payment later on the issue day is not in the
            // future; for a REP issued 10 March with payments dated 11, 11 and 12 March, the
            // finding has two entries.
            var futuros = rep.Pagos.Where(r => r.FechaPago.HasValue && r.FechaPago.Value.Date > rep.Fecha.Date)
                                   .Select(r => r.FechaPago!.Value.Date).Distinct().OrderBy(f => f)
                                   .ToList();
            // Several future dates still produce a single finding, joined with "; ".
            if (futuros.Count > 0)
                yield return Hallazgo(rep, string.Join("; ",
                    futuros.Select(f => $"Fecha de pago {Dia(f)} posterior a la emisión del REP ({Dia(rep.Fecha)})")));
        }
    }
}
