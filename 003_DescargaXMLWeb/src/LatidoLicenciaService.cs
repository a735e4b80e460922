using DescargaXML.Core.Licencias;
using Microsoft.Extensions.Hosting;

namespace DescargaXML.Web;

/// <summary>
/// Background service that records the license heartbeat through ServicioLicencia every minute and
/// once more on shutdown. Each beat runs in its own scope, and any failure is only logged, so the
/// loop never stops because of a beat.
/// </summary>
public sealed class LatidoLicenciaService : BackgroundService
{
    static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(1);
    static readonly TimeSpan LimiteAlDetener = TimeSpan.FromSeconds(5);

    private IServiceScopeFactory _alcances;
    private ILogger<LatidoLicenciaService> _log;

    public LatidoLicenciaService(IServiceScopeFactory alcances, ILogger<LatidoLicenciaService> log)
    {
        _alcances = alcances;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first tick comes one minute after start, not immediately.
        using var temporizador = new PeriodicTimer(Intervalo);
        try
        {
            while (await temporizador.WaitForNextTickAsync(stoppingToken))
                await LatirAsync(stoppingToken);
        }
        catch (OperationCanceledException) { }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels stoppingToken and waits for ExecuteAsync to finish, so the final
        // beat cannot overlap a periodic one.
        await base.StopAsync(cancellationToken);
        // The final beat gets its own 5-second limit, independent of the host's shutdown token.
        using var limite = new CancellationTokenSource(LimiteAlDetener);
        await LatirAsync(limite.Token);
    }

    async Task LatirAsync(CancellationToken ct)
    {
        try
        {
            using var alcance = _alcances.CreateScope();
            await alcance.ServiceProvider.GetRequiredService<ServicioLicencia>().GuardarFuncionamientoAsync(ct);
        }
        catch (Exception ex)
        {
            // Cancellation also lands here and is only logged.
            _log.LogWarning(ex, "No se pudo guardar el funcionamiento de la licencia.");
        }
    }
}
