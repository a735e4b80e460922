/*
 * Reports PUE income CFDIs paid with form 01 or 31 whose MXN total is over 2,000, tagging each as
 * NoDeducible; filtering and message building happen in one query over Vigentes(ctx).
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Ingreso PUE sin medio bancarizado: el gasto no es deducible para el cliente (art. 27 fracción III LISR).</summary>
public sealed class ValidacionNoBancarizado : ValidacionCfdi
{
    /// <summary>
    /// Payment-form codes are matched exactly after Trim, so " 01" matches but any other spelling
    /// of the code would not.
    /// </summary>
    private static readonly HashSet<string> Formas = ["01", "31"];

    public override string Clave => "no-bancarizado";
    public override string Nombre => "Pago no bancarizado mayor a $2,000";
    public override string Descripcion => "Ingreso PUE en efectivo (01) o con intermediario de pagos (31) por más de $2,000";
    public override LadoValidacion Lado => LadoValidacion.Recibidas;
    public override AvisoValidacion Aviso => AvisoValidacion.NoDeducible;

    /// <summary>
    /// A null TotalMxn makes the &gt; 2000m comparison false, so TotalMxn!.Value in the message
    /// only runs when a value exists; the limit is strict, so exactly 2,000.00 is not reported.
    /// </summary>
    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx) =>
        Vigentes(ctx)
            .Where(c => c.Tipo == "I" && Es(c.MetodoPago, "PUE")
                     && c.FormaPago != null && Formas.Contains(c.FormaPago.Trim()) && c.TotalMxn > 2000m)
            .Select(c => Hallazgo(c, $"Forma de pago {c.FormaPago!.Trim()}, total ${Dinero(c.TotalMxn!.Value)}"));
}
