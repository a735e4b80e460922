using Hangfire;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Job de renovación de la licencia. Refresca la licencia, obtiene el estado y
/// revisa los avisos. <c>DisableConcurrentExecution</c> evita dos corridas a la
/// vez. <code>Attempts = 0</code> desactiva los reintentos automáticos de
/// Hangfire.
/// </summary>
public sealed class RenovacionLicenciaJob(ServicioLicencia licencia, AvisosLicencia avisos)
{
    /// <param name="ct">Token de cancelación del worker.</param>
    [Queue("avisos")]
    [AutomaticRetry(Attempts = 0)]
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        // Renewal runs first so that the state and the notices reflect it. A second run waits up
        // to 600 s for the concurrency lock and, with Attempts = 0, is not retried if that wait
        // fails.
        await licencia.RenovarAsync(ct);
        var estado = await licencia.ObtenerEstadoAsync(ct);
        await avisos.RevisarAsync(estado, ct);
    }
}
