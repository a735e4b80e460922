using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Lectura de los documentos PDF del almacén a partir del FK en la fila de
/// negocio. Resultados posibles: los
/// bytes; "no disponible"; "borrado por plazo" con los meses de conservación
/// vigentes; y "faltante" igual que una lectura que falla.
/// </summary>
public sealed class DocumentosAlmacen
{
    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;
    private readonly ILogger<DocumentosAlmacen> _log;

    /// <summary>
    /// Without a logger, warnings go to NullLogger and are dropped.
    /// </summary>
    public DocumentosAlmacen(AppDbContext db, IAlmacenArchivos almacen, ILogger<DocumentosAlmacen>? logger = null)
    {
        _db = db;
        _almacen = almacen;
        _log = logger ?? NullLogger<DocumentosAlmacen>.Instance;
    }

    /// <summary>
    /// Instancia sin almacén resuelto: toda lectura de archivo termina como
    /// documento faltante.
    /// </summary>
    public static DocumentosAlmacen SinAlmacen(AppDbContext db) => new(db, AlmacenSinAlmacen.Instancia);

    /// <summary>
    /// Lee el documento del FK indicado.
    /// </summary>
    public async Task<ResultadoLectura> LeerAsync(int? archivoId, CancellationToken ct)
    {
        if (archivoId is null) return ResultadoLectura.Falta();
        var meta = await _db.ArchivosAlmacen.AsNoTracking()
            .Where(x => x.Id == archivoId.Value)
            .Select(x => new { x.RutaRelativa, x.BorradoPorPlazoUtc, x.NoDisponibleUtc })
            .FirstOrDefaultAsync(ct);
        if (meta is null) return ResultadoLectura.Falta();
        // Not-available is checked before deleted-by-term, so a row with both marks reports
        // NoDisponible.
        if (meta.NoDisponibleUtc.HasValue)
            return new ResultadoLectura(EstadoLectura.NoDisponible, null, null);
        if (meta.BorradoPorPlazoUtc.HasValue)
        {
            // No ordering is applied, so the value comes from whichever configuration row is
            // returned first.
            var meses = await _db.ConfiguracionesJob.AsNoTracking()
                .Select(c => c.MesesConservarPdf).FirstOrDefaultAsync(ct);
            return new ResultadoLectura(EstadoLectura.BorradoPorPlazo, null, meses);
        }
        // Only IOException and UnauthorizedAccessException become Faltante. Any other exception,
        // including cancellation, propagates.
        try
        {
            return ResultadoLectura.De(await _almacen.LeerAsync(meta.RutaRelativa, ct));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Un archivo o carpeta ausente no es un aviso de operador.
            if (ex is not FileNotFoundException and not DirectoryNotFoundException)
                _log.LogWarning(ex, "No se pudo leer {Ruta} del almacén.", meta.RutaRelativa);
            return ResultadoLectura.Falta();
        }
    }

    /// <summary>
    /// Sustituto de un IAlmacenArchivos cuando no hay almacén resuelto.
    /// </summary>
    private sealed class AlmacenSinAlmacen : IAlmacenArchivos
    {
        /// <summary>
        /// Its FileNotFoundException is caught by LeerAsync and turned into Faltante without a
        /// warning.
        /// </summary>
        public static readonly AlmacenSinAlmacen Instancia = new();
        public Task<byte[]?> LeerAsync(string rutaRelativa, CancellationToken ct)
            => throw new FileNotFoundException(rutaRelativa);
        public Task<string> GuardarAsync(string rutaRelativa, byte[] contenido, CancellationToken ct)
            => throw new NotSupportedException();
    }
}
