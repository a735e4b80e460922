using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Core.Respaldos;

/// <summary>
/// El respaldo manual: lo pide, lo lista, lo borra y revisa la carpeta. El trabajo lo hace
/// <see cref="RespaldoManualJob"/> en Hangfire.
/// </summary>
public sealed class ServicioRespaldos
{
    // Estados de Hangfire en los que el trabajo sigue vivo.
    private static readonly string[] EstadosVivos = ["Enqueued", "Scheduled", "Awaiting", "Processing"];

    private readonly AppDbContext _db;
    private readonly OpcionesRespaldos _opciones;
    private readonly IBackgroundJobClient _jobs;
    private readonly JobStorage _almacenJobs;
    private readonly AlmacenArchivosDisco _almacen;
    private readonly TimeProvider _reloj;

    public ServicioRespaldos(AppDbContext db, IOptions<OpcionesRespaldos> opciones, IBackgroundJobClient jobs,
        JobStorage almacenJobs, AlmacenArchivosDisco almacen, TimeProvider reloj)
    {
        _db = db; _opciones = opciones.Value; _jobs = jobs; _almacenJobs = almacenJobs; _almacen = almacen; _reloj = reloj;
    }

    public EstadoCarpetaRespaldos EstadoCarpeta()
    {
        var carpeta = _opciones.Carpeta;
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return new(false, false, null);
        var escribe = false;
        try
        {
            var prueba = Path.Combine(carpeta, ".prueba-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(prueba, []);
            File.Delete(prueba);
            escribe = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        long? libres;
        try { libres = new DriveInfo(Path.GetFullPath(carpeta)).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { libres = null; }
        return new(true, escribe, libres);
    }

    /// <summary>Los respaldos, del más nuevo al más viejo. Antes cierra los que se quedaron a medias.</summary>
    public async Task<IReadOnlyList<RespaldoManual>> ListarAsync(CancellationToken ct)
    {
        await CerrarInterrumpidosAsync(ct);
        return await _db.RespaldosManuales.AsNoTracking().OrderByDescending(r => r.Id).ToListAsync(ct);
    }

    /// <summary>Pide un respaldo y lo encola. Sólo uno a la vez.</summary>
    public async Task<RespaldoManual> SolicitarAsync(string usuario, bool incluirAlmacen, CancellationToken ct)
    {
        await CerrarInterrumpidosAsync(ct);
        if (await _db.RespaldosManuales.AnyAsync(r => r.Estado == EstadoRespaldo.Pendiente || r.Estado == EstadoRespaldo.EnCurso, ct))
            throw new InvalidOperationException("Ya hay un respaldo en curso. Espera a que termine.");
        var respaldo = new RespaldoManual
        {
            SolicitadoPor = usuario,
            SolicitadoUtc = _reloj.GetUtcNow().UtcDateTime,
            IncluyeAlmacen = incluirAlmacen,
            Estado = EstadoRespaldo.Pendiente,
        };
        _db.RespaldosManuales.Add(respaldo);
        await _db.SaveChangesAsync(ct);
        respaldo.JobId = _jobs.Enqueue<RespaldoManualJob>(j => j.EjecutarAsync(respaldo.Id, CancellationToken.None));
        await _db.SaveChangesAsync(ct);
        return respaldo;
    }

    /// <summary>Borra un respaldo y sus archivos. False si ya no existe; no borra uno en curso.</summary>
    public async Task<bool> BorrarAsync(int id, CancellationToken ct)
    {
        var respaldo = await _db.RespaldosManuales.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (respaldo is null) return false;
        if (respaldo.Estado is EstadoRespaldo.Pendiente or EstadoRespaldo.EnCurso)
            throw new InvalidOperationException("No se puede borrar un respaldo en curso.");
        BorrarArchivos(respaldo);
        _db.RespaldosManuales.Remove(respaldo);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Ruta completa del archivo "base" o "almacen" de un respaldo hecho, o null.</summary>
    public async Task<string?> RutaArchivoAsync(int id, string archivo)
    {
        var respaldo = await _db.RespaldosManuales.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id);
        if (respaldo is not { Estado: EstadoRespaldo.Hecho }) return null;
        var nombre = archivo switch { "base" => respaldo.ArchivoBase, "almacen" => respaldo.ArchivoAlmacen, _ => null };
        var ruta = RutaEnCarpeta(_opciones.Carpeta, nombre);
        return ruta is not null && File.Exists(ruta) ? ruta : null;
    }

    /// <summary>Bytes que ocupa hoy el almacén de documentos.</summary>
    public Task<long> TamanoAlmacenAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_almacen.Raiz)) return Task.FromResult(0L);
        long total = 0;
        foreach (var archivo in Directory.EnumerateFiles(_almacen.Raiz, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            try { total += new FileInfo(archivo).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return Task.FromResult(total);
    }

    /// <summary>
    /// Cierra como fallidos los respaldos pendientes o en curso cuyo trabajo de Hangfire ya no vive
    /// (el servidor se reinició a la mitad).
    /// </summary>
    public async Task CerrarInterrumpidosAsync(CancellationToken ct)
    {
        var abiertos = await _db.RespaldosManuales
            .Where(r => r.Estado == EstadoRespaldo.Pendiente || r.Estado == EstadoRespaldo.EnCurso)
            .ToListAsync(ct);
        if (abiertos.Count == 0) return;
        using var conexion = _almacenJobs.GetConnection();
        foreach (var r in abiertos)
        {
            // Sin JobId lo corre otro trabajo en línea (la eliminación de empresa): vive mientras corra aquí.
            var vivo = r.JobId is null
                ? RespaldoManualJob.EnCurso.ContainsKey(r.Id)
                : conexion.GetStateData(r.JobId)?.Name is { } estado && EstadosVivos.Contains(estado);
            if (vivo) continue;
            r.Estado = EstadoRespaldo.Fallo;
            r.Paso = null;
            r.Error = "El respaldo no llegó a terminar, probablemente porque el servidor se reinició. Vuelve a generarlo.";
            BorrarArchivos(r);
        }
        await _db.SaveChangesAsync(ct);
    }

    private void BorrarArchivos(RespaldoManual respaldo)
    {
        foreach (var nombre in new[] { respaldo.ArchivoBase, respaldo.ArchivoAlmacen })
        {
            var ruta = RutaEnCarpeta(_opciones.Carpeta, nombre);
            if (ruta is not null && File.Exists(ruta)) File.Delete(ruta);
        }
    }

    // Sólo nombres sueltos dentro de la carpeta: un nombre con ruta no sale de ella.
    internal static string? RutaEnCarpeta(string carpeta, string? nombre)
        => string.IsNullOrWhiteSpace(nombre) || nombre != Path.GetFileName(nombre) ? null : Path.Combine(carpeta, nombre);
}
