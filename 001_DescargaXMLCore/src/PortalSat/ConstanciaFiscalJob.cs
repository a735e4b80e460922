namespace DescargaXML.Core.PortalSat;

/// <summary>Tarea de constancias de situación fiscal.</summary>
public sealed class ConstanciaFiscalJob
{
    private readonly ServicioConstancias _servicio;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Only stores the constancias and attempts services; the constructor does no other work.
    /// </summary>
    public ConstanciaFiscalJob(ServicioConstancias servicio, ServicioIntentosPortalSat intentos)
    {
        _servicio = servicio;
        _intentos = intentos;
    }
}
