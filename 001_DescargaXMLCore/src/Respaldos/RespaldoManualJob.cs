using System.Collections.Concurrent;
using System.IO.Compression;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Core.Respaldos;

/// <summary>
/// Hace UN respaldo manual: la base con <see cref="IEjecutorRespaldoSql"/> y, si se pidió, el almacén en un ZIP,
/// ambos en la carpeta de respaldos. Un fallo queda escrito en el renglón y no se relanza. Al terminar bien
/// deja sólo los últimos <see cref="OpcionesRespaldos.Retener"/> respaldos, sin contar los exentos de la limpieza.
/// </summary>
public sealed class RespaldoManualJob
{
    /// <summary>Respaldos que corren en este proceso ahora mismo.</summary>
    internal static readonly ConcurrentDictionary<int, byte> EnCurso = new();

    private readonly AppDbContext _db;
    private readonly IEjecutorRespaldoSql _ejecutor;
    private readonly OpcionesRespaldos _opciones;
    private readonly AlmacenArchivosDisco _almacen;
    private readonly TimeProvider _reloj;

    public RespaldoManualJob(AppDbContext db, IEjecutorRespaldoSql ejecutor, IOptions<OpcionesRespaldos> opciones,
        AlmacenArchivosDisco almacen, TimeProvider reloj)
    {
        _db = db; _ejecutor = ejecutor; _opciones = opciones.Value; _almacen = almacen; _reloj = reloj;
    }

    [AutomaticRetry(Attempts = 0)]
    public async Task EjecutarAsync(int respaldoId, CancellationToken ct)
    {
        var r = await _db.RespaldosManuales.FirstOrDefaultAsync(x => x.Id == respaldoId, ct);
        if (r is null || r.Estado != EstadoRespaldo.Pendiente) return;
        EnCurso[r.Id] = 0;
        try
        {
            var sello = $"respaldo-{_reloj.GetUtcNow().UtcDateTime:yyyyMMdd-HHmmss}-{r.Id}";
            r.Estado = EstadoRespaldo.EnCurso;
            r.Paso = "Respaldando la base";
            await _db.SaveChangesAsync(ct);

            r.ArchivoBase = sello + ".bak";
            await _ejecutor.RespaldarAsync(Path.Combine(_opciones.Carpeta, r.ArchivoBase), ct);
            r.TamanoBase = Tamano(r.ArchivoBase);

            if (r.IncluyeAlmacen)
            {
                r.Paso = "Comprimiendo el almacén";
                await _db.SaveChangesAsync(ct);
                r.ArchivoAlmacen = sello + "-almacen.zip";
                var destino = Path.Combine(_opciones.Carpeta, r.ArchivoAlmacen);
                var temporal = destino + ".tmp";
                await Task.Run(() => ZipFile.CreateFromDirectory(_almacen.Raiz, temporal, CompressionLevel.Optimal, false), ct);
                File.Move(temporal, destino, overwrite: true);
                r.TamanoAlmacen = Tamano(r.ArchivoAlmacen);
            }

            r.Estado = EstadoRespaldo.Hecho;
            r.Paso = null;
            r.CreadoUtc = _reloj.GetUtcNow().UtcDateTime;
            await _db.SaveChangesAsync(ct);
            await LimpiarAsync(ct);
        }
        catch (Exception ex)
        {
            r.Estado = EstadoRespaldo.Fallo;
            r.Paso = null;
            r.Error = ex.Message.Length <= 1000 ? ex.Message : ex.Message[..1000];
            foreach (var nombre in new[] { r.ArchivoBase, r.ArchivoAlmacen, r.ArchivoAlmacen + ".tmp" })
            {
                var ruta = ServicioRespaldos.RutaEnCarpeta(_opciones.Carpeta, nombre);
                try { if (ruta is not null && File.Exists(ruta)) File.Delete(ruta); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            r.ArchivoBase = null;
            r.ArchivoAlmacen = null;
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        finally
        {
            EnCurso.TryRemove(r.Id, out _);
        }
    }

    // La limpieza automática: los hechos más allá de Retener se borran, con sus archivos; los exentos se quedan.
    private async Task LimpiarAsync(CancellationToken ct)
    {
        var sobran = await _db.RespaldosManuales
            .Where(x => x.Estado == EstadoRespaldo.Hecho && !x.ExentoDeLimpieza)
            .OrderByDescending(x => x.Id)
            .Skip(Math.Max(_opciones.Retener, 1))
            .ToListAsync(ct);
        foreach (var viejo in sobran)
        {
            foreach (var nombre in new[] { viejo.ArchivoBase, viejo.ArchivoAlmacen })
            {
                var ruta = ServicioRespaldos.RutaEnCarpeta(_opciones.Carpeta, nombre);
                if (ruta is not null && File.Exists(ruta)) File.Delete(ruta);
            }
            _db.RespaldosManuales.Remove(viejo);
        }
        await _db.SaveChangesAsync(ct);
    }

    // The backup file is written by SQL Server; when its folder is not visible from here the size stays unknown.
    private long? Tamano(string nombre)
    {
        var ruta = Path.Combine(_opciones.Carpeta, nombre);
        return File.Exists(ruta) ? new FileInfo(ruta).Length : null;
    }
}
