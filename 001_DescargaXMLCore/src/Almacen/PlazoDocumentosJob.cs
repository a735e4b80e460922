using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Borrado por plazo de los PDF del almacén (tarea nocturna): SOLO borra el binario
/// y marca <c>BorradoPorPlazoUtc</c>; el registro se conserva. Nunca se toca el archivo
/// de la OpinionCumplimiento ni de la ConstanciaFiscal vigente.
/// </summary>
public sealed class PlazoDocumentosJob
{
    public const int TandaMarcado = 100;

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivosEscritura _almacen;
    private readonly TimeProvider _reloj;

    public PlazoDocumentosJob(AppDbContext db, IAlmacenArchivosEscritura almacen, TimeProvider reloj)
    {
        _db = db;
        _almacen = almacen;
        _reloj = reloj;
    }

    /// <summary>Devuelve cuántos archivos marcó como borrados.</summary>
    public async Task<int> EjecutarAsync(CancellationToken ct)
    {
        var mesesConservarPdf = await _db.ConfiguracionesJob
            .AsNoTracking()
            .Where(c => c.Id == 1)
            .Select(c => c.MesesConservarPdf)
            .FirstOrDefaultAsync(ct);

        // With no config row 1 or a null month count, nothing is deleted.
        if (mesesConservarPdf is null)
            return 0;

        // One timestamp is used for the cutoff and for every mark in this run.
        var ahoraUtc = _reloj.GetUtcNow().UtcDateTime;
        var hoyMexico = HoraMexico.DesdeUtc(ahoraUtc);
        // Cutoff is the first day of the current Mexico month, minus N months. With N = 3 in month
        // 7, the cutoff is day 1 of month 4, so folders of month 3 and earlier qualify.
        var limite = new DateOnly(hoyMexico.Year, hoyMexico.Month, 1)
            .AddMonths(-mesesConservarPdf.Value);

        // Nunca borrar un archivo referenciado como opinión o constancia vigente:
        // la más reciente por empresa e institución (opinión) y por empresa (constancia).
        var protegidos = await ArchivosProtegidosAsync(ct);

        // The folder-month and protection filters run in memory, after every unmarked, available
        // row has been loaded.
        var candidatos = (await _db.ArchivosAlmacen
            .AsNoTracking()
            .Where(a => a.BorradoPorPlazoUtc == null && a.NoDisponibleUtc == null)
            .Select(a => new { a.Id, a.EmpresaId, a.Tipo, a.Carpeta, a.RutaRelativa, a.GuardadoUtc })
            .ToListAsync(ct))
            .Where(a => RutasAlmacen.MesDeCarpeta(a.Carpeta) < limite)
            .Where(a => !protegidos.Contains(a.Id))
            .Select(a => a.Id)
            .ToList();

        var borrados = 0;
        for (var i = 0; i < candidatos.Count; i += TandaMarcado)
        {
            ct.ThrowIfCancellationRequested();

            var tanda = candidatos.Skip(i).Take(TandaMarcado).ToList();
            // Paths are re-read per batch. Ids whose rows no longer exist are simply skipped.
            var idsConRuta = await _db.ArchivosAlmacen
                .AsNoTracking()
                .Where(a => tanda.Contains(a.Id))
                .Select(a => new { a.Id, a.RutaRelativa })
                .ToListAsync(ct);

            // Solo se marcan los borrados exitosos: si el archivo sigue ahí, se reintenta
            // la próxima noche.
            var marcar = new List<int>();
            foreach (var actual in idsConRuta)
            {
                try
                {
                    await _almacen.BorrarAsync(actual.RutaRelativa, ct);
                    marcar.Add(actual.Id);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Filesystem no borrado: se deja sin marcar y se reintenta mañana.
                }
            }

            if (marcar.Count == 0)
                continue;

            var filas = await _db.ArchivosAlmacen
                .Where(a => marcar.Contains(a.Id))
                .ToListAsync(ct);
            foreach (var fila in filas)
                fila.BorradoPorPlazoUtc = ahoraUtc;
            // Each batch is saved on its own, so a later failure or cancellation keeps earlier
            // marks consistent with the deleted files.
            await _db.SaveChangesAsync(ct);
            // Counts the rows actually updated, which can be fewer than the files deleted if rows
            // vanished.
            borrados += filas.Count;
        }

        return borrados;
    }

    /// <summary>
    /// PDF que NO deben borrarse por plazo: el de la opinión más reciente de cada empresa
    /// e institución (por mes y fecha de descarga) y el de la constancia más reciente de
    /// cada empresa.
    /// </summary>
    private async Task<HashSet<int>> ArchivosProtegidosAsync(CancellationToken ct)
    {
        var protegidos = new HashSet<int>();

        var opiniones = await _db.OpinionesCumplimiento
            .AsNoTracking()
            .Where(o => o.ArchivoId != null)
            .Select(o => new { o.EmpresaId, o.Institucion, o.Mes, o.DescargadaUtc, o.ArchivoId })
            .ToListAsync(ct);
        // Only the newest per key is protected: highest Mes, then latest download. Older ones
        // remain deletable.
        foreach (var o in opiniones
            .GroupBy(o => (o.EmpresaId, o.Institucion))
            .Select(g => g.OrderByDescending(o => o.Mes).ThenByDescending(o => o.DescargadaUtc).First()))
            protegidos.Add(o.ArchivoId!.Value);

        var constancias = await _db.ConstanciasFiscales
            .AsNoTracking()
            .Where(c => c.ArchivoId != null)
            .Select(c => new { c.EmpresaId, c.DescargadaUtc, c.ArchivoId })
            .ToListAsync(ct);
        foreach (var c in constancias
            .GroupBy(c => c.EmpresaId)
            .Select(g => g.OrderByDescending(c => c.DescargadaUtc).First()))
            protegidos.Add(c.ArchivoId!.Value);

        return protegidos;
    }
}
