using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Actualizaciones;

/// <summary>
/// Petición para que el actualizador instale una versión. Es una fila única que él lee.
/// </summary>
public sealed class SolicitudActualizacion
{
    /// <summary>
    /// Every request uses this key, so the table holds at most one row.
    /// </summary>
    public const int IdUnico = 1;

    public int Id { get; set; } = IdUnico;

    public string Version { get; set; } = "";

    public DateTime SolicitadaUtc { get; set; }
}

/// <summary>
/// Deja la solicitud en la base (<c>SolicitudesActualizacion</c>).
/// </summary>
public sealed class SolicitudesActualizacion : IRegistroSolicitud
{
    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public SolicitudesActualizacion(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    public async Task RegistrarAsync(string version, CancellationToken ct)
    {
        // The row is created the first time and overwritten afterwards, so a new request replaces
        // the previous version instead of queuing it.
        SolicitudActualizacion? fila = await _db.SolicitudesActualizacion.FindAsync(
            [SolicitudActualizacion.IdUnico],
            ct);
        if (fila is null)
        {
            _db.SolicitudesActualizacion.Add(fila = new SolicitudActualizacion());
        }

        fila.Version = version;
        // Stored as a UTC DateTime taken from the injected clock, not the system clock.
        fila.SolicitadaUtc = _reloj.GetUtcNow().UtcDateTime;
        await _db.SaveChangesAsync(ct);
    }
}
