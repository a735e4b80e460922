/*
 * Abstracts an asynchronous yes-or-no check of a URL within a time limit.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IComprobadorSitio
{
    Task<bool> RespondeAsync(Uri url, TimeSpan limite);
}
