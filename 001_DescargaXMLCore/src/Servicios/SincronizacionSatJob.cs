using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Trabajo en segundo plano que mantiene actualizada la base de CFDIs descargados.
/// Cada corrida solicita, por empresa activa, las Emitidas y las Recibidas de la ventana
/// de días configurada y, al terminar, reevalúa los avisos de errores técnicos.
/// <para>
/// La solicitud solo registra los lotes; el ciclo de cancelados tiene su propio job,
/// siempre desde el 1 de enero.
/// </para>
/// </summary>
public sealed class SincronizacionSatJob
{
    private readonly AppDbContext _db;
    private readonly SolicitanteDescarga _solicitante;
    private readonly ConfiguracionJobService _configuracion;
    private readonly IAvisoPendientes? _avisoPendientes;

    public SincronizacionSatJob(AppDbContext db, SolicitanteDescarga solicitante,
        ConfiguracionJobService configuracion, IAvisoPendientes? avisoPendientes = null)
    {
        _avisoPendientes = avisoPendientes;
        _db = db;
        _solicitante = solicitante;
        _configuracion = configuracion;
    }

    // Una sola corrida a la vez en todo el servidor: sin este candado dos corridas
    // competirían por el mismo SAT y por los mismos lotes.
    [DisableConcurrentExecution(timeoutInSeconds: 60)]
    public async Task EjecutarAsync(CancellationToken ct)
    {
        var configuracion = await _configuracion.ObtenerAsync(ct);
        // With VentanaDias = 7, the range runs from midnight seven days ago through midnight
        // today.
        var desde = DateTime.Today.AddDays(-configuracion.VentanaDias);
        var hasta = DateTime.Today;

        // The same id list is reused at the end to re-evaluate notices for exactly these
        // companies.
        var empresaIds = await _db.Empresas.Where(e => e.Activa)
            .Select(e => e.Id).ToListAsync(ct);
        // Re-evaluation runs only if the loop finishes. A cancellation or a thrown error skips it
        // for every company.
        foreach (var empresaId in empresaIds)
        {
            // Each call creates and saves its own batch, so every company gets two batches per
            // run: Emitidas first, then Recibidas.
            await _solicitante.SolicitarAsync(empresaId, desde, hasta, TipoSolicitud.Emitidas, ct, OrigenLote.Automatico);
            await _solicitante.SolicitarAsync(empresaId, desde, hasta, TipoSolicitud.Recibidas, ct, OrigenLote.Automatico);
        }
        // Se reevalúan los avisos de errores técnicos de las empresas procesadas.
        _avisoPendientes?.Reevaluar(empresaIds, FuentePendientes.ErroresTecnicos);
    }
}
