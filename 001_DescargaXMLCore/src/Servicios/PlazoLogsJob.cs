using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Plazo de la bitácora: los logs de más de 12 meses se borran solos (task 1.5). Los registros
/// de usuarios y de licencia no caducan.
/// </summary>
public sealed class PlazoLogsJob
{
    public const int Tanda = 5000;
    public const int Meses = 12;

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public PlazoLogsJob(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>Borra, por tandas, los registros con más de <see cref="Meses"/> meses de antigüedad y deja constancia.</summary>
    public async Task<int> EjecutarAsync(CancellationToken ct)
    {
        // The clock is read once, so every batch uses the same cutoff and the summary entry gets
        // this timestamp.
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        var limite = ahora.AddMonths(-Meses);
        int total = 0;
        while (true)
        {
            // Dos pasos: primero los Ids de la tanda, luego el borrado de esos Ids.
            var ids = await _db.Logs.Where(l => l.TimestampUtc < limite
                && l.Tipo != TipoEvento.Usuarios && l.Tipo != TipoEvento.Licencia)
                .OrderBy(l => l.Id).Select(l => l.Id).Take(Tanda).ToListAsync(ct);
            // The loop ends only when a query finds nothing left to delete. Each delete removes at
            // most Tanda rows.
            if (ids.Count == 0) break;
            total += await _db.Logs.Where(l => ids.Contains(l.Id)).ExecuteDeleteAsync(ct);
        }
        // The summary entry is written only when something was deleted. Its type is Reproceso, so
        // it is purged after 12 months as well.
        if (total > 0)
        {
            _db.Logs.Add(new LogEvento { TimestampUtc = ahora, Tipo = TipoEvento.Reproceso, Exito = true,
                Mensaje = $"Plazo de la bitácora: se borraron {total} registros de más de {Meses} meses." });
            await _db.SaveChangesAsync(ct);
        }
        return total;
    }
}
