using Hangfire;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Tarea de Hangfire (cola <c>avisos</c>) que poda la bitácora del MCP (<see cref="ServicioBitacoraMcp"/>).
/// </summary>
public sealed class LimpiezaBitacoraMcpJob
{
    private ServicioBitacoraMcp _bitacora;

    public LimpiezaBitacoraMcpJob(ServicioBitacoraMcp bitacora)
    {
        _bitacora = bitacora;
    }

    /// <summary>
    /// A failed prune is not retried automatically. The returned number is whatever LimpiarAsync
    /// reports.
    /// </summary>
    [Queue("avisos")]
    [AutomaticRetry(Attempts = 0)]
    public Task<int> EjecutarAsync(CancellationToken ct)
        => _bitacora.LimpiarAsync(ct);
}
