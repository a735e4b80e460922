/*
 * Lists the destinations a manifest file entry can name, each serialized in lowercase.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

public enum DestinoArchivo
{
    Sitio,
    Servicio,
    Aplicador,
    Navegador,
    Certificados,
}
