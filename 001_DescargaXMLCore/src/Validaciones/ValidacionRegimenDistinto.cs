/*
 * Needs the company's constancia regimes in ctx.Regimenes, and yields nothing without them. For
 * each CFDI, the trimmed RegimenEmpresa must match a regime key that VigenteEn reports as valid on
 * the CFDI's date. Otherwise a finding names the regime and, when CatalogoCfdi knows it, its
 * description.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>El régimen fiscal con el que se emitió el CFDI no está vigente en la constancia de la empresa.</summary>
public sealed class ValidacionRegimenDistinto : ValidacionCfdi
{
    public override string Clave => "regimen-distinto";
    public override string Nombre => "Régimen fiscal distinto";
    public override string Descripcion => "El régimen de la empresa en el CFDI no está vigente en su constancia";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;
    public override bool RequiereConstancia => true;

    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx)
    {
        if (ctx.Regimenes is not { } regimenes)
            yield break;
        foreach (var c in Vigentes(ctx))
        {
            var reg = c.RegimenEmpresa?.Trim();
            // A CFDI with no company regime is skipped, not reported; the key match is exact, and
            // only the CFDI's value is trimmed.
            if (string.IsNullOrEmpty(reg) || regimenes.Any(r => r.Clave == reg && r.VigenteEn(c.Fecha)))
                continue;
            // An unknown code still produces a finding, only without the parenthesised label.
            var etiqueta = CatalogoCfdi.RegimenFiscal.TryGetValue(reg, out var d) ? $" ({d})" : "";
            yield return Hallazgo(c, $"Régimen {reg}{etiqueta} no vigente en la constancia al {Dia(c.Fecha)}");
        }
    }
}
