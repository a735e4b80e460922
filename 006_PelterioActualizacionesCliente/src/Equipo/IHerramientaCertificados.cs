/*
 * Abstracts one asynchronous, parameterless operation behind an interface that callers can
 * replace.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IHerramientaCertificados
{
    Task RegistrarSiHaceFaltaAsync();
}
