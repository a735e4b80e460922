/*
 * Reports received income or expense CFDIs whose use code is S01, tagging each as NoDeducible with
 * one fixed message.
 */
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Uso de CFDI S01 en un ingreso o egreso: sin efectos fiscales, no es deducible.</summary>
public sealed class ValidacionUsoS01 : ValidacionCfdi
{
    public override string Clave => "uso-s01";
    public override string Nombre => "Uso CFDI S01 sin efectos fiscales";
    public override string Descripcion => "Ingreso o egreso recibido con uso S01";
    public override LadoValidacion Lado => LadoValidacion.Recibidas;
    public override AvisoValidacion Aviso => AvisoValidacion.NoDeducible;

    /// <summary>
    /// Payment CFDIs and all other types are not checked, even when they carry S01.
    /// </summary>
    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx) =>
        Vigentes(ctx)
            .Where(c => (c.Tipo == "I" || c.Tipo == "E")
                     && Es(c.UsoCfdi, "S01"))
            .Select(c => Hallazgo(c, "Uso CFDI S01: sin efectos fiscales"));
}
