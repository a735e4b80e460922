using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Exportacion;

/// <summary>Resultado de aceptar una solicitud de exportación.</summary>
public sealed record ResultadoSolicitud(Guid? Id, int TotalCfdi, int TotalPaquetes, string? Error);

/// <summary>
/// Recibe las solicitudes de exportación masiva: cuenta el alcance, fija el
/// corte vigente, registra la solicitud y encola la generación en segundo
/// plano. El resultado se consulta después por
/// <see cref="CarpetaExportaciones"/>.
/// </summary>
public sealed class ServicioExportaciones
{
    private readonly ExportadorCfdi _exportador;
    private readonly CarpetaExportaciones _carpeta;
    private readonly IBackgroundJobClient _jobs;
    private readonly AppDbContext _db;

    /// <summary>Dependencias que inyecta el contenedor.</summary>
    public ServicioExportaciones(ExportadorCfdi exportador, CarpetaExportaciones carpeta,
        IBackgroundJobClient jobs, AppDbContext db)
    {
        _exportador = exportador;
        _carpeta = carpeta;
        _jobs = jobs;
        _db = db;
    }

    /// <summary>
    /// Acepta una exportación si el filtro trae rango de fechas y todavía hay
    /// CFDI que incluir; si no, devuelve solo el error para mostrarlo en pantalla.
    /// </summary>
    public async Task<ResultadoSolicitud> SolicitarAsync(string usuario, FiltroExportacion filtro,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(usuario))
        {
            throw new ArgumentException("Se requiere un usuario.", nameof(usuario));
        }
        // Sin un rango de fechas válido no se exporta.
        if (filtro.FechaInicio == default || filtro.FechaFin == default
            || filtro.FechaFin.Date >= DateTime.MaxValue.Date)
        {
            return new ResultadoSolicitud(null, 0, 0, "Indica un rango de fechas válido.");
        }
        // Only the dates are compared, so a start and end on the same day is a valid one-day
        // range.
        if (filtro.FechaInicio.Date > filtro.FechaFin.Date)
        {
            return new ResultadoSolicitud(null, 0, 0,
                "La fecha inicial no puede ser posterior a la final.");
        }

        // The cut is taken once and stored in meta, so the count here and the job's packages use
        // the same cut.
        var corte = await _exportador.ObtenerCorteAsync(ct);
        var total = await _exportador.ContarAsync(filtro, corte, ct);
        if (total == 0)
        {
            return new ResultadoSolicitud(null, 0, 0, "No hay comprobantes exportables con ese filtro.");
        }
        // Expired exports are purged on each request, not only by LimpiadorExportacionesJob. This
        // runs before the new export is registered, so it cannot remove it.
        _carpeta.BorrarVencidos(DateTime.UtcNow, CarpetaExportaciones.Vigencia);

        var meta = new MetaExportacion(
            Guid.NewGuid(), usuario, filtro.EmpresaIds,
            filtro.FechaInicio.Date, filtro.FechaFin.Date, filtro.Contenido,
            corte, total, ExportadorCfdi.NumeroDePaquetes(total), DateTime.UtcNow)
        {
            Tipos = filtro.Tipos,
            Sentido = filtro.Sentido,
        };
        var id = meta.Id;

        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = DateTime.UtcNow,
            EmpresaId = filtro.EmpresaIds.Count == 1 ? filtro.EmpresaIds[0] : null,
            Tipo = TipoEvento.Exportacion,
            Exito = true,
            Mensaje = $"Exportación {id:N} solicitada por {usuario}: {total} CFDI en {meta.TotalPaquetes} paquete(s).",
        });
        // If saving the log throws, nothing is registered or queued.
        await _db.SaveChangesAsync(ct);

        // The export is registered before enqueuing so the job finds its state; otherwise
        // EjecutarAsync would read null and return.
        _carpeta.Registrar(meta);
        try
        {
            // Hangfire substitutes its own cancellation token for CancellationToken.None when the
            // job runs.
            _jobs.Enqueue<GenerarExportacionJob>(j => j.EjecutarAsync(usuario, id, CancellationToken.None));
        }
        catch (Exception ex)
        {
            // An enqueue failure is stored in the folder state and the Id is still returned, so
            // the user sees the error when checking the export.
            _carpeta.RegistrarError(usuario, id, "No se pudo encolar la exportación: " + ex.Message);
        }
        return new ResultadoSolicitud(id, total, meta.TotalPaquetes, null);
    }
}
