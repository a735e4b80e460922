namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Trabajo de Hangfire que revisa la opinión de cumplimiento ante IMSS de las empresas.
/// </summary>
public sealed class OpinionImssJob
{
    private readonly ServicioOpinionesImss _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Same shape as OpinionCumplimientoJob, with ServicioOpinionesImss in place of
    /// ServicioOpiniones.
    /// </summary>
    public OpinionImssJob(ServicioOpinionesImss servicio, ServicioIntentosPortalSat intentos)
    { _servicio = servicio; _intentos = intentos; }
}
