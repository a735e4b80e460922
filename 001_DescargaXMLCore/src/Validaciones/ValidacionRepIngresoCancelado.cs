/*
 * For each payment CFDI, gathers the distinct UUIDs its payment rows point to and keeps those that
 * ctx.PorUuid finds and marks as cancelled. It emits one finding naming each such invoice, with a
 * related-document entry for each.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Complemento de pago vigente de una factura cancelada.</summary>
public sealed class ValidacionRepIngresoCancelado : ValidacionCfdi
{
    public override string Clave => "rep-ingreso-cancelado";
    public override string Nombre => "REP con ingreso cancelado";
    public override string Descripcion => "Complemento de pago vigente de una factura cancelada";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        foreach (var c in Vigentes(ctx).Where(c => c.Tipo == "P"))
        {
            // UUIDs are deduplicated ignoring case, so two rows paying one invoice count once; a
            // UUID missing from PorUuid is not reported, since its cancelled state can only be
            // read from a CFDI in that lookup.
            var afectados = c.Pagos.Select(r => r.UuidRelacionado).Distinct(StringComparer.OrdinalIgnoreCase)
                                   .Where(u => ctx.PorUuid.TryGetValue(u, out var ingreso) && ingreso.EsCancelado)
                                   .ToList();
            if (afectados.Count > 0)
                yield return Hallazgo(c, string.Join("; ", afectados.Select(u => "Paga la factura cancelada " + Corto(u))),
                    afectados.Select(u => DocumentosRelacionados.Relacionado(ctx, u, "Factura cancelada")));
        }
    }
}
