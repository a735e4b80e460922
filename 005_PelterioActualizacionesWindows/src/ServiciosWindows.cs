using System.ServiceProcess;
using System.Runtime.Versioning;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace Pelterio.Actualizaciones.Windows;

/// <summary>
/// Manda detener o iniciar, y espera a que la orden se cumpla: el paso siguiente (matar procesos, mover
/// archivos) necesita los servicios ya abajo, y hay que poder decir cuál no respondió.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiciosWindows : IServiciosWindows
{
    /// <summary>
    /// Only starting has a fixed wait. The stop wait always comes from the caller.
    /// </summary>
    private static readonly TimeSpan EsperaInicio = TimeSpan.FromSeconds(60);

    public void Detener(string nombre, TimeSpan espera)
    {
        using var servicio = Abrir(nombre);
        if (servicio.Status == ServiceControllerStatus.Stopped)
        {
            return;
        }
        // StopPending: otro lo está deteniendo; se espera igual — pegarle un segundo Stop sólo
        // devolvería un error de estado ilegal.
        if (servicio.Status != ServiceControllerStatus.StopPending)
        {
            servicio.Stop();
        }
        Esperar(servicio, ServiceControllerStatus.Stopped, espera, "detener");
    }

    public void Iniciar(string nombre)
    {
        using var servicio = Abrir(nombre);
        if (servicio.Status == ServiceControllerStatus.Running)
        {
            return;
        }
        // StartPending gets the same treatment as StopPending in Detener: it waits without sending
        // a second order.
        if (servicio.Status != ServiceControllerStatus.StartPending)
        {
            servicio.Start();
        }
        Esperar(servicio, ServiceControllerStatus.Running, EsperaInicio, "iniciar");
    }

    /// <summary>
    /// The caller owns the returned controller and disposes it. On failure it is disposed here.
    /// </summary>
    private static ServiceController Abrir(string nombre)
    {
        var servicio = new ServiceController(nombre);
        try
        {
            // Las propiedades leen a Windows por su cuenta al primer acceso; hacerlo aquí reemplaza
            // la excepción genérica por la que dice cuál servicio falta. Sin este sondeo, Abrir
            // devolvería un controlador ciego y recién Stop()/Start() reventarían.
            _ = servicio.Status;
            return servicio;
        }
        catch (InvalidOperationException ex)
        {
            servicio.Dispose();
            throw new InvalidOperationException($"No encuentro el servicio de Windows {nombre}.", ex);
        }
    }

    private static void Esperar(ServiceController servicio, ServiceControllerStatus estado, TimeSpan espera, string accion)
    {
        try
        {
            servicio.WaitForStatus(estado, espera);
        }
        catch (System.ServiceProcess.TimeoutException ex)
        {
            throw new InvalidOperationException(
                $"El servicio {servicio.ServiceName} no llegó a {estado} al {accion} en {(int)espera.TotalSeconds} s.", ex);
        }
    }
}
