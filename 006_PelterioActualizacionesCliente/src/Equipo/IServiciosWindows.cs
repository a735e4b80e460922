/*
 * Abstracts stopping a named Windows service with a wait time, and starting it.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IServiciosWindows
{
    void Detener(string nombre, TimeSpan espera);

    void Iniciar(string nombre);
}
