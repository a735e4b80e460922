/*
 * For each payment CFDI, takes the distinct payment days that have a date. It keeps those where
 * the REP was issued on or after Limite, the first day past the deadline, and yields one finding
 * per REP that lists the late days in ascending order.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Complemento de pago emitido después del plazo legal del mes siguiente.</summary>
public sealed class ValidacionRepFueraPlazo : ValidacionCfdi
{
    public override string Clave => "rep-fuera-plazo";
    public override string Nombre => "Pago fuera de periodo";
    public override string Descripcion => "Complemento emitido después del día 5 del mes siguiente al pago";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    /// <summary>Primer día fuera de plazo: el día 6 del mes siguiente al mes del pago.</summary>
    public static DateTime Limite(DateTime fechaPago) =>
        new DateTime(fechaPago.Year, fechaPago.Month, 1).AddMonths(1).AddDays(5);

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var rep in Vigentes(ctx).Where(c => c.Tipo == "P"))
        {
            // Limite takes the first of the payment's month, adds one month, then adds five days:
            // a 31 January payment gives 6 February, and a December payment rolls to 6 January.
            // Because the limit is at midnight and rep.Fecha keeps its time, any moment on the 6th
            // counts as late.
            var tardios = rep.Pagos.Where(r => r.FechaPago.HasValue)
                                   .Select(r => r.FechaPago!.Value.Date).Distinct()
                                   .Where(fp => rep.Fecha >= Limite(fp))
                                   .OrderBy(f => f)
                                   .ToList();
            // The message shows Limite minus one day, the last day still in time, e.g. 5 February.
            if (tardios.Count > 0)
                yield return Hallazgo(rep, string.Join("; ",
                    tardios.Select(fp => $"Pago del {Dia(fp)}: el REP se emitió el {Dia(rep.Fecha)}, después del {Dia(Limite(fp).AddDays(-1))}")));
        }
    }
}
