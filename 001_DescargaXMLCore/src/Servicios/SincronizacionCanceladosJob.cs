using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Trabajo en segundo plano del ciclo de cancelados. Cada corrida solicita, por empresa
/// activa, las emitidas en estado Cancelado desde el 1 de enero del año en curso hasta ayer.
/// </summary>
public sealed class SincronizacionCanceladosJob
{
    private readonly AppDbContext _db;
    private readonly SolicitanteDescarga _solicitante;

    public SincronizacionCanceladosJob(AppDbContext db, SolicitanteDescarga solicitante)
    {
        _db = db;
        _solicitante = solicitante;
    }

    // Una sola corrida a la vez en todo el servidor: si el recurrente y un Run manual
    // coinciden, la segunda espera en vez de solaparse con la primera.
    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        // Both bounds are midnight of the local date, so the range runs from the start of the
        // current year to the day before the run.
        var desde = new DateTime(DateTime.Today.Year, 1, 1);
        var hasta = DateTime.Today.AddDays(-1);

        var empresaIds = await _db.Empresas.Where(e => e.Activa)
            .Select(e => e.Id).ToListAsync(ct);

        // Companies are requested one at a time. SolicitarAsync records SAT failures in the batch
        // instead of throwing, but a cancellation stops the companies not yet reached.
        foreach (var empresaId in empresaIds)
        {
            await _solicitante.SolicitarAsync(empresaId, desde, hasta, TipoSolicitud.Emitidas, ct, OrigenLote.Automatico, EstadoComprobante.Cancelado);
        }
    }
}
