/*
 * Abstracts one asynchronous, parameterless operation so that callers can substitute its
 * implementation.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IAutoconfiguracionServicio
{
    Task AutoconfigurarAsync();
}
