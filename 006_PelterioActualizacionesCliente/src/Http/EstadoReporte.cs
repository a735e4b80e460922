/*
 * Lists the reportable states; JSON spells each member as a lowercase word.
 */
namespace Pelterio.Actualizaciones.Cliente.Http;

public enum EstadoReporte
{
    Aplicando,
    Aplicada,
    Revertida,
    Fallida,
    Pospuesta,
    Rechazada,
}
