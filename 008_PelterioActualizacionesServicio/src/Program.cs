/*
 * Runs the updater as a Windows service. The host registers under NombresServicios.Actualizador
 * and starts ServicioActualizador. Its ExecuteAsync reads the configuration once and builds a
 * single update cycle. It then loops until stopped: resume any pending application, run the cycle,
 * and wait up to a period while polling for an "apply now" request.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pelterio.Actualizaciones.Cliente.Diferencias;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Cliente.Firma;
using Pelterio.Actualizaciones.Cliente.Http;
using Pelterio.Actualizaciones.Servicio;
using Pelterio.Actualizaciones.Windows;

// Servicio de Windows "PelterioControlAgent Actualizador" (Pelterio.Actualizaciones.Servicio.exe).
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = NombresServicios.Actualizador);
builder.Services.AddHostedService<ServicioActualizador>();
await builder.Build().RunAsync();

namespace Pelterio.Actualizaciones.Servicio
{
    /// <summary>
    /// Cada período corre el ciclo; entre períodos revisa cada minuto la marca de "Aplicar ahora",
    /// que adelanta el siguiente ciclo.
    /// </summary>
    public sealed class ServicioActualizador(ILogger<CicloActualizacion> logger) : BackgroundService
    {
        /// <summary>
        /// With an hour-long period and a one-minute poll, up to about 60 request checks happen
        /// between cycles.
        /// </summary>
        private static readonly TimeSpan Periodo = TimeSpan.FromHours(1);
        private static readonly TimeSpan Sondeo = TimeSpan.FromMinutes(1);

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            var rutas = new RutasActualizador();
            var config = ConfiguracionActualizador.Leer(rutas.ActualizadorJson);
            // The trailing slash keeps relative request paths resolving under the base path
            // instead of replacing its last segment.
            using var http = new HttpClient { BaseAddress = new Uri(config.UrlServidor.TrimEnd('/') + "/") };
            ICicloActualizacion ciclo = new CicloActualizacion(
                config, rutas, new ClienteActualizaciones(http), new SqlAgenteServidor(config.CarpetaSitio), new Procesos(),
                new EspacioDisco(), new HashesEnDisco(config.Raices()), VerificadorManifiestos.Produccion(), TimeProvider.System, logger);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The return value is ignored; the cycle still runs afterwards.
                    ciclo.ReanudarSiPendiente();
                    await ciclo.EjecutarAsync(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure other than cancellation is only logged, so the loop keeps
                    // running and retries after the wait.
                    logger.LogError(ex, "El ciclo de actualización falló; se reintenta en el siguiente período.");
                }

                var siguiente = DateTimeOffset.UtcNow + Periodo;
                // The wait ends when the hour passes or a new request appears; on service stop,
                // Task.Delay throws OperationCanceledException, which ends ExecuteAsync.
                while (DateTimeOffset.UtcNow < siguiente && !await ciclo.HaySolicitudNuevaAsync(ct))
                    await Task.Delay(Sondeo, ct);
            }
        }
    }
}
