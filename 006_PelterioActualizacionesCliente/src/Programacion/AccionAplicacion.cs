/*
 * Enumerates four actions: wait, wait for jobs, apply, and postpone.
 */
namespace Pelterio.Actualizaciones.Cliente.Programacion;

public enum AccionAplicacion
{
    Esperar,
    EsperarJobs,
    Aplicar,
    Posponer,
}
