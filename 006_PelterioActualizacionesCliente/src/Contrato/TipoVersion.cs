/*
 * Classifies a published version, written in JSON as critica or opcional.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

public enum TipoVersion
{
    Critica,
    Opcional,
}
