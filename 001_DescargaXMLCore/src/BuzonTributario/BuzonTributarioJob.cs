using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>Tarea periódica que sincroniza el buzón tributario: avisos y actos de las autoridades.</summary>
public sealed class BuzonTributarioJob
{
    private readonly ServicioBuzonTributario _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Both services arrive only through the constructor, and the job keeps no other state.
    /// </summary>
    public BuzonTributarioJob(ServicioBuzonTributario servicio, ServicioIntentosPortalSat intentos)
    {
        _servicio = servicio;
        _intentos = intentos;
    }
}
