/*
 * Lists the kinds of special step; the only member is written instalar-hosting-bundle.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

public enum TipoPaso
{
    InstalarHostingBundle,
}
