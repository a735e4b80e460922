using DescargaXML.Core.Datos;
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
        // Today is the UTC date, not the local one.
        var hoy = DateOnly.FromDateTime(_reloj.GetUtcNow().UtcDateTime);
        var empresas = await _db.DbsEmpresa();
        var creados = 0;
        foreach (var (clave, rfc) in empresas)
        {
            using var ambito = new AmbitoEmpresa(_db, rfc);
            try
            {
                creados += await _servicio.ProcesarAsync(hoy, clave, ct);
                // The order matters: the activities without steps returned here feed the
                // materialization, and the assigned set feeds the cloning.
                var sinPasos = await _servicio.CrearActividadesAsync(hoy, clave, ct);
                creados += await _servicio.MaterializarActividadesAsync(hoy, new[] { clave }, sinPasos, ct);
                var asignados = await _servicio.AsignarRecurrentesActivosAsync(new[] { rfc }, ct);
                await _servicio.ClonarAsignacionesRepentinasAsync(new[] { rfc }, hoy, hoy, asignados, ct);
            }
            catch (Exception ex) { Archivo.BitacoraError.Registrar("CalendarioRecurrente", $"Base {rfc}. " + ex.Message, ex); }
        }
        return creados;
    }
}
