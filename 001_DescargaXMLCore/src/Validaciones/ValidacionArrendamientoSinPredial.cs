/*
 * Flags income CFDIs (Tipo "I") from Vigentes(ctx) whose issuer regime is 606 and that have no
 * concept with a cuenta predial, yielding one finding per such CFDI with a fixed message.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Ingreso con régimen 606 (arrendamiento) sin cuenta predial en ningún concepto.</summary>
public sealed class ValidacionArrendamientoSinPredial : ValidacionCfdi
{
    public override string Clave => "arrendamiento-sin-predial";
    public override string Nombre => "Arrendamiento sin cuenta predial";
    public override string Descripcion => "Ingreso de régimen 606 sin cuenta predial en ningún concepto";
    public override LadoValidacion Lado => LadoValidacion.Ambos;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    /// <summary>
    /// The test relies only on the ConceptosConCuentaPredial count being zero, so an invoice where
    /// even one concept carries it passes.
    /// </summary>
    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx) =>
        Vigentes(ctx)
            .Where(c => c.Tipo == "I" && Es(c.RegimenEmisor, "606")
                     && c.ConceptosConCuentaPredial == 0)
            .Select(c => Hallazgo(c, "Régimen 606 (arrendamiento) sin cuenta predial en ningún concepto"));
}
