using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Validaciones;

/// <summary>Apoyos para las validaciones de retención de ISR en RESICO.</summary>
internal static class ResicoIsr
{
    // El RFC de 13 caracteres es persona física; el de 12, persona moral.
    public static bool EsPersonaFisica(string? rfc) => (rfc?.Trim().Length ?? 0) == 13;
    /// <summary>
    /// Only the trimmed length is checked, so any 12-character RFC counts as persona moral. A null
    /// RFC has length 0 and matches neither check.
    /// </summary>
    public static bool EsPersonaMoral(string? rfc) => (rfc?.Trim().Length ?? 0) == 12;

    /// <summary>Sin ISR o en cero: la factura no muestra la retención.</summary>
    public static bool SinRetencion(decimal? isr) => isr is null or <= 0m;
}

/// <summary>Ingreso de persona física en RESICO (626) a una persona moral sin retención de ISR en la factura.</summary>
public sealed class ValidacionResicoSinRetencionEmitida : ValidacionCfdi
{
    /// <summary>
    /// Both RESICO rules share the same Nombre, so Clave is what keeps them apart.
    /// </summary>
    public override string Clave => "resico-sin-retencion-isr-emitidas";
    public override string Nombre => "RESICO sin retención de ISR (1.25%)";
    public override string Descripcion => "Ingreso de persona física en RESICO (626) a una persona moral sin retención de ISR";
    public override LadoValidacion Lado => LadoValidacion.Emitidas;
    public override AvisoValidacion Aviso => AvisoValidacion.Error;

    /// <summary>
    /// Flags only a missing or zero IsrRetenido. The amount is never compared with 1.25% of the
    /// total, so any positive retention passes.
    /// </summary>
    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx) =>
        Vigentes(ctx)
            .Where(c => c.Tipo == "I" && Es(c.RegimenEmisor, "626")
                     && ResicoIsr.EsPersonaFisica(c.RfcEmisor) && ResicoIsr.EsPersonaMoral(c.RfcReceptor)
                     && !Es(c.RfcReceptor, "XAXX010101000") && !Es(c.RfcReceptor, "XEXX010101000")
                     && ResicoIsr.SinRetencion(c.IsrRetenido))
            .Select(c => Hallazgo(c,
                "Régimen 626 a persona moral sin ISR retenido; debe retener 1.25% (art. 113-J LISR)"));
}

/// <summary>Ingreso recibido de persona física en RESICO sin retención en la factura.</summary>
public sealed class ValidacionResicoSinRetencionRecibida : ValidacionCfdi
{
    public override string Clave => "resico-sin-retencion-isr-recibidas";
    public override string Nombre => "RESICO sin retención de ISR (1.25%)";
    public override string Descripcion => "Ingreso recibido de persona física en RESICO (626) sin retención de ISR";
    public override LadoValidacion Lado => LadoValidacion.Recibidas;
    public override AvisoValidacion Aviso => AvisoValidacion.NoDeducible;

    /// <summary>
    /// Same filter as the emitidas rule, but without the generic RFC exclusions. Reported as
    /// non-deductible instead of as an error.
    /// </summary>
    public override IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx) =>
        Vigentes(ctx)
            .Where(c => c.Tipo == "I" && Es(c.RegimenEmisor, "626")
                     && ResicoIsr.EsPersonaFisica(c.RfcEmisor) && ResicoIsr.EsPersonaMoral(c.RfcReceptor)
                     && ResicoIsr.SinRetencion(c.IsrRetenido))
            .Select(c => Hallazgo(c,
                "Emisor en RESICO (626) sin retención de ISR en la factura; verifica que se haya retenido y enterado el 1.25 % (art. 113-J LISR, regla 3.13.13 RMF). Sin retención, no es deducible."));
}
