/*
 * Lists the update states; JSON spells each member as a lowercase word.
 */
namespace Pelterio.Actualizaciones.Cliente.Http;

public enum EstadoActualizacion
{
    Pendiente,
    Disponible,
    Aprobada,
    Aplicando,
    Aplicada,
    Revertida,
    Fallida,
    Superada,
}
