/*
 * Reports whether the Windows service named Nombre is running, stopped or absent.
 */
using System.ServiceProcess;
using DescargaXML.Core.Actualizaciones;

namespace DescargaXML.Web;

public sealed class LectorServicioActualizador : ILectorServicioActualizador
{
    public const string Nombre = "PelterioControlAgent Actualizador";

    public EstadoServicioActualizador Leer()
    {
        try
        {
            using var servicio = new ServiceController(Nombre);
            return Clasificar(servicio.Status);
        }
        catch (Exception)
        {
            // Any failure, such as a missing service or denied access, is reported as not
            // installed.
            return EstadoServicioActualizador.NoInstalado;
        }
    }

    /// <summary>
    /// Stopped, StopPending and Paused count as stopped; every other state, including pending ones,
    /// counts as running.
    /// </summary>
    public static EstadoServicioActualizador Clasificar(ServiceControllerStatus estado)
        => estado is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending or ServiceControllerStatus.Paused
            ? EstadoServicioActualizador.Detenido
            : EstadoServicioActualizador.Corriendo;
}
