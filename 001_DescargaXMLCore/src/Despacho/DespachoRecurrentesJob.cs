using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Despacho;

/// <summary>
/// Job de Hangfire. Procesa los recurrentes de despacho en cada base de empresa; el error de una
/// base no detiene a las demás.
/// </summary>
public sealed class DespachoRecurrentesJob
{
    private readonly AppDbContext _db;
    private readonly ServicioRecurrentes _servicio;
    private readonly TimeProvider _reloj;
    public DespachoRecurrentesJob(AppDbContext db, ServicioRecurrentes servicio, TimeProvider reloj)
    { _db = db; _servicio = servicio; _reloj = reloj; }

    /// <summary>
    /// With retries off, a failed run is not repeated. Each base's errors are caught and logged
    /// below, so the other bases still run.
    /// </summary>
    [Hangfire.Queue("pendientes")]
    [Hangfire.AutomaticRetry(Attempts = 0)]
    public async Task<int> EjecutarAsync(CancellationToken ct)
    {
        // Only active definitions of active companies; GenerarAsync checks both again.
        var recurrentes = await _db.RecurrentesDespacho.AsNoTracking()
            .Where(r => r.Activo && r.Empresa!.Activa)
            .Select(r => new { r.Id, r.EmpresaId })
            .ToListAsync(ct);
        var creados = 0;
        foreach (var empresa in recurrentes.GroupBy(r => r.EmpresaId))
        {
            try
            {
                foreach (var r in empresa)
                    creados += await _servicio.GenerarAsync(r.Id, ct);
            }
            catch (Exception ex)
            {
                // A failed save leaves its entity tracked; clearing keeps it out of the log's save.
                _db.ChangeTracker.Clear();
                var mensaje = "Recurrentes de despacho. " + ex.Message;
                _db.Logs.Add(new LogEvento
                {
                    TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
                    EmpresaId = empresa.Key,
                    Tipo = TipoEvento.Pendientes,
                    Exito = false,
                    Mensaje = mensaje.Length <= 4000 ? mensaje : mensaje[..4000],
                });
                await _db.SaveChangesAsync(ct);
            }
        }
        return creados;
    }
}
