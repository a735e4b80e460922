namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Ejecuta un intento del portal del SAT en la cola del portal, delegando en <see cref="IntentoPortalSatJob"/>.
/// </summary>
public sealed class IntentoConstanciaJob
{
    private readonly IntentoPortalSatJob _intento;

    public IntentoConstanciaJob(IntentoPortalSatJob intento) => _intento = intento;

    /// <summary>
    /// Uses the same portal-sat queue as LotePortalSatJob. The token is passed straight to the
    /// delegated attempt.
    /// </summary>
    [Hangfire.Queue("portal-sat")]
    [Hangfire.AutomaticRetry(Attempts = 0)] // el reintento lo decide el flujo, no Hangfire
    public Task EjecutarAsync(int intentoId, CancellationToken ct) => _intento.EjecutarAsync(intentoId, ct);
}
