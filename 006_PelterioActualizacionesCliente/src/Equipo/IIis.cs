/*
 * Abstracts starting and stopping named application pools, starting sites, and querying pool
 * state.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IIis
{
    void DetenerAppPool(string nombre);
    void IniciarAppPool(string nombre);
    void IniciarSitio(string nombre);

    bool AppPoolIniciado(string nombre);
}
