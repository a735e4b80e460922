/*
 * Runs a manual request for each given company in ascending id order and writes one log entry per
 * company. Active flags for all ids are read first in a single query; each company then goes
 * through SolicitudManualServicio. An exception from one company is logged and the loop moves on
 * to the next.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Retenciones;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Ejecuta una solicitud manual sobre todas las empresas del lote, en segundo plano.
/// </summary>
public sealed class SolicitudManualTodasJob
{
    private readonly AppDbContext _db;
    private readonly SolicitudManualServicio _servicio;

    public SolicitudManualTodasJob(AppDbContext db, SolicitanteDescarga solicitante, SolicitanteRetenciones? solicitanteRetenciones = null)
    {
        _db = db;
        // The service gets the same context, so each save in RegistrarAsync also writes any change
        // the service left pending.
        _servicio = new SolicitudManualServicio(db, solicitante, solicitanteRetenciones);
    }

    public async Task EjecutarAsync(
        int[] empresaIds,
        DateTime desde, DateTime hasta,
        ServicioSolicitudManual servicio,
        ModalidadSolicitud modalidad,
        int? usuarioId,
        CancellationToken ct)
    {
        // Duplicate ids are kept, so a repeated id is requested and logged twice.
        var ids = empresaIds.OrderBy(id => id).ToArray();

        // Ids with no row are left out of the dictionary, and the check below then treats them
        // like inactive companies.
        var activas = await _db.Empresas
            .IgnoreQueryFilters()
            .Where(e => ids.Contains(e.Id))
            .Select(e => new { e.Id, e.Activa })
            .ToDictionaryAsync(e => e.Id, e => e.Activa, ct);

        // Una empresa que falla se registra sin afectar a las demás.
        foreach (var empresaId in ids)
        {
            // This check is outside the try, so a cancellation between companies ends the job
            // instead of being logged.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (!activas.TryGetValue(empresaId, out var activa) || !activa)
                {
                    await RegistrarAsync(empresaId, false, "Empresa inactiva o inexistente. Omitida.");
                    continue;
                }

                var aviso = await _servicio.SolicitarAsync(empresaId, desde, hasta, servicio, modalidad, ct);
                await RegistrarAsync(empresaId, true, aviso);
            }
            catch (Exception ex)
            {
                await RegistrarAsync(empresaId, false, $"Error en empresa {empresaId}: {ex.Message}");
            }
        }
    }

    private async Task RegistrarAsync(int? empresaId, bool exito, string mensaje)
    {
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = empresaId,
            Tipo = TipoEvento.DescargaSat,
            Exito = exito,
            Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000],
        });
        // This save is given no token, so the entry is still written after cancellation.
        await _db.SaveChangesAsync();
    }
    
}
