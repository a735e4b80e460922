/*
 * Holds one fixed service name as a constant, for use in lookups.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public static class NombresServicios
{
    public const string Actualizador = "PelterioControlAgent Actualizador";
}
