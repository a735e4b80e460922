namespace DescargaXML.Core.PortalSat;

/// <summary>
/// El espacio entre dos peticiones al portal. Una duración nula o negativa no espera.
/// </summary>
public sealed class EsperaPortalSat : IEsperaPortalSat
{
    /// <summary>
    /// A zero or negative duration completes at once, even if ct is already cancelled. Only a real
    /// delay observes cancellation.
    /// </summary>
    public Task EsperarAsync(TimeSpan duracion, CancellationToken ct) =>
        duracion <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(duracion, ct);
}
