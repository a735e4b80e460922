/*
 * Examines every CFDI from Vigentes whose payment method is PPD and reports two cases: an expense
 * (Tipo "E") issued with PPD, and an income whose payment form is filled in and is not 99.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>PPD con forma de pago distinta de 99, o egreso emitido con PPD.</summary>
public sealed class ValidacionPpdForma : ValidacionCfdi
{
    public override string Clave => "ppd-forma";
    public override string Nombre => "PPD con forma de pago distinta de 99";
    public override string Descripcion => "Ingreso PPD con forma de pago definida, o egreso emitido con PPD";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var c in Vigentes(ctx).Where(c => Es(c.MetodoPago, "PPD")))
        {
            // An income with a blank or whitespace FormaPago is not reported, only an explicit
            // form other than 99; other types such as "P" with PPD yield nothing.
            if (c.Tipo == "E")
                yield return Hallazgo(c, "Un egreso debe emitirse con método PUE");
            else if (c.Tipo == "I" && !string.IsNullOrWhiteSpace(c.FormaPago)
                                   && !Es(c.FormaPago, "99"))
                yield return Hallazgo(c,
                    $"Método PPD con forma de pago {c.FormaPago!.Trim()}; debe ser 99");
        }
    }
}
