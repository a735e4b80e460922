namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Trabajo de Hangfire que revisa la opinión de cumplimiento de las empresas.
/// </summary>
public sealed class OpinionCumplimientoJob
{
    private readonly ServicioOpiniones _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Both services are stored as injected with no null checks.
    /// </summary>
    public OpinionCumplimientoJob(ServicioOpiniones servicio, ServicioIntentosPortalSat intentos)
    { _servicio = servicio; _intentos = intentos; }
}
