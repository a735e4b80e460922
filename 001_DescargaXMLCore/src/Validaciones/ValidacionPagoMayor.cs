/*
 * For each income CFDI, sums ImportePagado over the rows ctx.PagosDe returns for its UUID,
 * counting only rows whose document currency matches the invoice's. It reports when that sum
 * exceeds the total by more than the one-unit tolerance, and attaches those rows as the REPs that
 * pay it.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Lo pagado en complementos supera el total de la factura.</summary>
public sealed class ValidacionPagoMayor : ValidacionCfdi
{
    /// <summary>Diferencias leves por redondeo no cuentan como exceso.</summary>
    private static readonly decimal Tolerancia = 1m;

    public override string Clave => "pago-mayor";
    public override string Nombre => "Pago mayor al ingreso relacionado";
    public override string Descripcion => "Lo pagado en complementos supera el total de la factura";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var c in Vigentes(ctx).Where(c => c.Tipo == "I"))
        {
            // Both currencies go through Moneda before being compared; rows in another currency
            // are left out of the sum, not converted.
            var moneda = Moneda(c.Moneda);
            var pagos = ctx.PagosDe(c.Uuid);
            decimal pagado = pagos.Where(p => p.ImportePagado.HasValue && Moneda(p.MonedaDocumento) == moneda)
                                  .Sum(p => p.ImportePagado!.Value);
            // The test is strictly greater than Total + 1: with Total 1,000, a sum of 1,001.00
            // passes and 1,001.01 is reported, showing an excess of 1.01.
            if (pagado > c.Total + Tolerancia)
                yield return Hallazgo(c, $"Pagado {Dinero(pagado)} de {Dinero(c.Total)} {moneda} (excede {Dinero(pagado - c.Total)})",
                    DocumentosRelacionados.RenglonesPago(pagos, "REP que la paga"));
        }
    }
}
