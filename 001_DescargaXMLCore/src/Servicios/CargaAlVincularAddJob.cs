/*
 * Re-queues uploads to the ADD for one company. It collects the ids of its CFDI that have a stored
 * file and of its non-cancelled retentions, where each is downloaded or failed its upload. It
 * enqueues one Hangfire job per id and records a log event with both counts.
 */
using DescargaXML.Core.Datos;
using Hangfire;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

public sealed class CargaAlVincularAddJob(
    AppDbContext db,
    IBackgroundJobClient jobs)
{
    public async Task EncolarAsync(int empresaId, CancellationToken ct)
    {
        var cfdiIds = await db.Cfdis
            .Where(c => c.EmpresaId == empresaId
                && (c.Estado == EstadoCfdi.Descargado || c.Estado == EstadoCfdi.ErrorCargaDalriren)
                && c.RutaArchivo != null)
            .Select(c => c.Id)
            .ToListAsync(ct);

        var retencionIds = await db.Retenciones
            .Where(r => r.EmpresaId == empresaId
                && (r.EstadoCarga == EstadoCfdi.Descargado || r.EstadoCarga == EstadoCfdi.ErrorCargaDalriren)
                && !r.EsCancelada)
            .Select(r => r.Id)
            .ToListAsync(ct);

        foreach (var id in cfdiIds)
        {
            // CancellationToken.None is only a placeholder in the stored call; Hangfire supplies
            // its own token to CancellationToken parameters when the job runs.
            jobs.Enqueue<CargadorDalriren>(c => c.CargarAsync(id, CancellationToken.None));
        }

        foreach (var id in retencionIds)
        {
            jobs.Enqueue<Retenciones.CargadorRetencionesAdd>(c => c.CargarAsync(id, CancellationToken.None));
        }

        // The jobs are already queued when this log is saved, so a failed save loses the log but
        // not the jobs.
        db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = empresaId,
            Tipo = TipoEvento.CargaDalriren,
            Exito = true,
            Mensaje = $"Empresa vinculada al ADD: {cfdiIds.Count} CFDI y {retencionIds.Count} retenciones encolados para subir.",
        });

        await db.SaveChangesAsync(ct);
    }
}
