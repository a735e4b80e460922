using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Processes the companies first and the installation last. A failing company is logged and
/// skipped, but cancellation stops the whole run.
/// </summary>
public sealed class EvaluacionPendientesJob
{
    public const string Cola = "pendientes";

    private readonly AppDbContext _db;
    private readonly ServicioPendientes _servicio;
    private readonly RegistroActualizacionesPendientes _registro;
    private readonly ServicioPendientesInstalacion _instalacion;

    public EvaluacionPendientesJob(
        AppDbContext db,
        ServicioPendientes servicio,
        RegistroActualizacionesPendientes registro,
        ServicioPendientesInstalacion instalacion)
    {
        _db = db;
        _servicio = servicio;
        _registro = registro;
        _instalacion = instalacion;
    }

    /// <summary>
    /// Revisión semanal automática: todas las fuentes, para todas las empresas activas. Tiene
    /// reintentos desactivados: la siguiente semana revisa de todos modos.
    /// </summary>
    [Hangfire.Queue(Cola)]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public async Task EjecutarSemanalAsync(CancellationToken ct)
    {
        var ids = await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa)
            .OrderBy(e => e.Id)
            .Select(e => e.Id)
            .ToListAsync(ct);

        // The weekly run holds no registry marks, so it releases none; only the manual run
        // releases them.
        await RecorrerAsync(ids, FuentePendientes.Todas, liberar: false, ct);
        // Always reached after the company loop unless the run was cancelled, because company
        // failures are caught inside RecorrerAsync.
        await EvaluarInstalacionAsync(ct);
    }

    /// <summary>
    /// Revisión disparada a mano: todas las fuentes, para las empresas indicadas. Al terminar
    /// libera la marca del registro.
    /// </summary>
    [Hangfire.Queue(Cola)]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public async Task EjecutarManualAsync(int[] empresaIds, CancellationToken ct)
    {
        // Ascending id order, the same order the weekly run uses.
        await RecorrerAsync(empresaIds.OrderBy(x => x).ToList(), FuentePendientes.Todas, liberar: true, ct);
        await EvaluarInstalacionAsync(ct);
    }

    /// <summary>Revisión a mano de los pendientes de la instalación (no depende de ninguna empresa).</summary>
    [Hangfire.Queue(Cola)]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public Task EjecutarInstalacionAsync(CancellationToken ct) => EvaluarInstalacionAsync(ct);

    /// <summary>Revisión de las fuentes indicadas para las empresas indicadas.</summary>
    [Hangfire.Queue(Cola)]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public Task EjecutarAsync(int[] empresaIds, FuentePendientes fuentes, CancellationToken ct)
        => RecorrerAsync(empresaIds.OrderBy(x => x).ToList(), fuentes, liberar: false, ct);

    private async Task RecorrerAsync(IReadOnlyList<int> ids, FuentePendientes fuentes, bool liberar, CancellationToken ct)
    {
        try
        {
            foreach (var id in ids)
            {
                // OperationCanceledException is excluded from the catch so cancellation propagates
                // instead of being logged as a company failure.
                try
                {
                    await _servicio.EvaluarAsync(id, fuentes, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Una empresa que falle no detiene a las demás; se registra y se sigue.
                    _db.ChangeTracker.Clear();
                    // The tracker was cleared just above so this save writes only the log row, not
                    // half-done changes from the failed company.
                    _db.Logs.Add(new LogEvento
                    {
                        TimestampUtc = DateTime.UtcNow,
                        EmpresaId = id,
                        Tipo = TipoEvento.Pendientes,
                        Exito = false,
                        Mensaje = TextoPendiente.Recortar("Evaluación de pendientes interrumpida: " + ex.Message, 4000)
                    });
                    // If this save throws, the loop ends and the outer finally still releases
                    // every remaining id.
                    await _db.SaveChangesAsync(ct);
                }
                finally
                {
                    // Each mark is released as soon as its company ends, whether it succeeded or
                    // failed.
                    if (liberar) _registro.Liberar(id);
                }
            }
        }
        finally
        {
            // Por si la corrida se interrumpió antes de liberar todas.
            if (liberar)
                foreach (var id in ids) _registro.Liberar(id);
        }
    }

    private async Task EvaluarInstalacionAsync(CancellationToken ct)
    {
        try
        {
            await _instalacion.EvaluarAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No EmpresaId is set on this log, which keeps it apart from the per-company failures.
            _db.ChangeTracker.Clear();
            _db.Logs.Add(new LogEvento
            {
                TimestampUtc = DateTime.UtcNow,
                Tipo = TipoEvento.Pendientes,
                Exito = false,
                Mensaje = TextoPendiente.Recortar("Evaluación de pendientes de la instalación interrumpida: " + ex.Message, 4000)
            });
            await _db.SaveChangesAsync(ct);
        }
    }
}
