namespace Pelterio.Actualizaciones.Cliente.Programacion;

/// <summary>
/// Define cuándo puede aplicarse una versión preparada.
/// </summary>
public static class PoliticaAplicacion
{
    public static readonly TimeSpan InicioVentana = new(2, 0, 0);
    public static readonly TimeSpan FinVentana = new(5, 0, 0);
    public static readonly TimeSpan EsperaMaximaJobs = TimeSpan.FromMinutes(15);
}

/// <summary>
/// Destino pendiente y modo de instalación que lo originó.
/// </summary>
public sealed record DestinoPendiente(
    Contrato.VersionProducto Version,
    bool Automatica,
    bool Inmediata,
    bool Preparada);

/// <summary>Acción que toca realizar con una versión preparada.</summary>
public sealed record Decision(AccionAplicacion Accion, string Motivo);

/// <summary>
/// Decide, en función de la preparación, el modo, la ventana, el reloj y los
/// jobs en curso. Función pura: no toca disco, red ni el reloj real.
/// </summary>
public static class DecisorAplicacion
{
    /// <summary>Hora actual en la zona horaria local del reloj indicado.</summary>
    public static DateTimeOffset AhoraLocal(TimeProvider reloj) => reloj.GetLocalNow();

    /// <summary>
    /// Decide qué hacer con un destino pendiente.
    /// </summary>
    /// <param name="destino">Destino pendiente con su modo guardado.</param>
    /// <param name="ahoraLocal">Hora actual en la zona horaria del cliente.</param>
    /// <param name="jobsEnCurso">Jobs que se están ejecutando ahora mismo.</param>
    /// <param name="esperandoJobsDesde">
    /// Instante local en que este destino empezó a esperar por jobs; <c>null</c>
    /// si aún no lo hacía. Permite contar la espera máxima entre corridas.
    /// </param>
    public static Decision Decidir(
        DestinoPendiente destino,
        DateTimeOffset ahoraLocal,
        int jobsEnCurso,
        DateTimeOffset? esperandoJobsDesde)
    {
        // La preparación manda sobre todo lo demás: con la descarga sin
        // terminar no hay nada que aplicar.
        if (!destino.Preparada) return new Decision(AccionAplicacion.Esperar, "descargando");

        // The end is exclusive: 4:59 is inside the window and 5:00 is not. Only the local time of
        // day counts, so the date plays no part.
        var enVentana = ahoraLocal.TimeOfDay >= PoliticaAplicacion.InicioVentana
                     && ahoraLocal.TimeOfDay < PoliticaAplicacion.FinVentana;

        // Las inmediatas no esperan a la ventana. Las automáticas aguardan a la
        // ventana y las demás, a la aprobación.
        if (!destino.Inmediata && !(destino.Automatica && enVentana))
        {
            // Automatic versions reach this point only outside the window. Non-automatic,
            // non-immediate versions always wait for approval, whatever the hour.
            return destino.Automatica
                ? new Decision(AccionAplicacion.Esperar, "esperando la ventana de 2:00 a 5:00")
                : new Decision(AccionAplicacion.Esperar, "esperando aprobación");
        }

        // Only immediate versions, or automatic ones inside the window, get this far.
        if (jobsEnCurso == 0) return new Decision(AccionAplicacion.Aplicar, "lista para aplicar");

        // Nunca se corta un job a la mitad: se espera a que termine, pero como
        // mucho 15 minutos desde que empezó la espera.
        if (esperandoJobsDesde is null || ahoraLocal - esperandoJobsDesde.Value < PoliticaAplicacion.EsperaMaximaJobs)
        {
            // A null start means the wait has just begun, so it always waits. The caller keeps
            // that start so the 15 minutes can be counted across runs.
            return new Decision(AccionAplicacion.EsperarJobs, "esperando a que terminen los jobs en curso");
        }
        // Example: waiting since 3:00, from 3:15 on with jobs still running it postpones instead
        // of waiting.
        return new Decision(AccionAplicacion.Posponer, "jobs en curso");
    }
}
