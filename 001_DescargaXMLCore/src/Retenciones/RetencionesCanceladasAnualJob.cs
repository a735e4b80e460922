using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Retenciones;

/// <summary>
/// Una vez al año pide a SAT las retenciones canceladas del año anterior completo
/// (del 1 de enero al 31 de diciembre), emitidas y recibidas, para cada empresa
/// activa. Si una solicitud falla, se registra y se sigue con las demás.
/// </summary>
public sealed class RetencionesCanceladasAnualJob
{
    private readonly AppDbContext _db;
    private readonly SolicitanteRetenciones _solicitante;
    private readonly TimeProvider _reloj;

    public RetencionesCanceladasAnualJob(
        AppDbContext db, SolicitanteRetenciones solicitante, TimeProvider reloj)
    {
        _db = db;
        _solicitante = solicitante;
        _reloj = reloj;
    }

    /// <summary>
    /// A second run waits up to 60 seconds for the lock instead of running in parallel.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        // The year is taken in Mexico time, so a run near midnight UTC on New Year's Day does not
        // pick the wrong year.
        var anioAnterior = HoraMexico.DesdeUtc(_reloj.GetUtcNow().UtcDateTime).Year - 1;
        var desde = new DateTime(anioAnterior, 1, 1, 0, 0, 0);
        // The end is inclusive, so 23:59:59 covers the whole last day.
        var hasta = new DateTime(anioAnterior, 12, 31, 23, 59, 59);

        var empresas = await _db.Empresas
            .Where(e => e.Activa)
            .OrderBy(e => e.Id)
            .Select(e => e.Id)
            .ToListAsync(ct);

        // Se piden emitidas y recibidas de cada empresa.
        foreach (var empresaId in empresas)
        {
            foreach (var tipo in new[] { TipoSolicitud.Emitidas, TipoSolicitud.Recibidas })
            {
                try
                {
                    await _solicitante.SolicitarAsync(
                        empresaId, desde, hasta, tipo, EstadoComprobante.Cancelado,
                        OrigenLote.Automatico, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Drops whatever the failed request left pending so it is not saved with the
                    // log. The loop then moves on to the next type or company.
                    _db.ChangeTracker.Clear();
                    RegistroRetenciones.LogEmpresa(_db, empresaId, null, TipoEvento.DescargaSat, false,
                        $"RetencionesCanceladasAnualJob: no se pudo pedir {tipo} canceladas de la empresa {empresaId}: {ex.Message}");
                    await _db.SaveChangesAsync(ct);
                }
            }
        }
    }
}
