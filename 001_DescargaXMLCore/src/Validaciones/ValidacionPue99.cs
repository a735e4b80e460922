/*
 * Reports each income CFDI whose method is PUE and whose payment form is 99, giving one finding
 * per CFDI with a fixed message.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Ingreso con método de pago PUE pero forma de pago 99: hay contradicción en el CFDI.</summary>
public sealed class ValidacionPue99 : ValidacionCfdi
{
    public override string Clave => "pue-99";
    public override string Nombre => "Ingreso PUE con forma de pago 99";
    public override string Descripcion => "Pago en una exhibición con forma de pago por definir";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    /// <summary>
    /// Only Tipo "I" is checked, so expense or payment CFDIs with the same pair of values are not
    /// reported.
    /// </summary>
    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx) =>
        Vigentes(ctx)
            .Where(c => c.Tipo == "I" && Es(c.MetodoPago, "PUE")
                     && Es(c.FormaPago, "99"))
            .Select(c => Hallazgo(c, "Método PUE con forma de pago 99 (por definir)"));
}
