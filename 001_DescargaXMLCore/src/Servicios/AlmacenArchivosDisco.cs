using DescargaXML.Core.Almacen;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Implementación de <see cref="IAlmacenArchivos"/> sobre sistema de archivos (D8).
/// <para>
/// Escritura temporal y renombrado al final, para que una descarga cortada no deje
/// un archivo a medias que después se tome por bueno.
/// </para>
/// </summary>
public sealed class AlmacenArchivosDisco : IAlmacenArchivos, IAlmacenArchivosEscritura
{
    private readonly string _raiz;

    /// <summary>Crea el almacén usando <paramref name="raiz"/> como directorio base.</summary>
    public AlmacenArchivosDisco(string raiz)
    {
        // The root is fixed as an absolute path once, so every path checked in RutaCompleta is
        // compared against the same root.
        _raiz = Path.GetFullPath(raiz);
        Directory.CreateDirectory(_raiz);
    }

    /// <inheritdoc />
    public string Raiz => _raiz;

    /// <inheritdoc />
    public Task<byte[]> LeerAsync(string rutaRelativa, CancellationToken ct)
        => File.ReadAllBytesAsync(RutaCompleta(rutaRelativa), ct);

    /// <inheritdoc />
    public async Task<string> GuardarAsync(string rutaRelativa, byte[] contenido, CancellationToken ct)
    {
        var destino = RutaCompleta(rutaRelativa);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        // The random suffix keeps concurrent writes to one destination apart. The ".tmp-" marker
        // is what ListarTemporales searches for.
        var temporal = destino + ".tmp-" + Guid.NewGuid().ToString("N");
        // If this write fails or is cancelled, the destination is untouched and the leftover
        // temporary file is found later by ListarTemporales.
        await File.WriteAllBytesAsync(temporal, contenido, ct);
        // The temporary file sits in the destination's own folder, so this is a rename that
        // replaces the old file rather than a copy.
        File.Move(temporal, destino, overwrite: true);
        return rutaRelativa;
    }

    /// <inheritdoc />
    public Task<bool> ExisteAsync(string rutaRelativa, CancellationToken ct)
        => Task.FromResult(File.Exists(RutaCompleta(rutaRelativa)));

    /// <inheritdoc />
    public Task<Encontrado?> Stat(string rutaRelativa, CancellationToken ct)
    {
        var info = new FileInfo(RutaCompleta(rutaRelativa));
        return Task.FromResult(info.Exists ? new Encontrado(info.Length, info.LastWriteTimeUtc) : null);
    }

    /// <inheritdoc />
    public Task BorrarAsync(string rutaRelativa, CancellationToken ct)
    {
        var ruta = RutaCompleta(rutaRelativa);
        // A missing file is not an error, so deleting twice is harmless.
        if (File.Exists(ruta))
        {
            File.Delete(ruta);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task MoverAsync(string origenRelativa, string destinoRelativa, CancellationToken ct)
    {
        var origen = RutaCompleta(origenRelativa);
        var destino = RutaCompleta(destinoRelativa);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        // Any existing destination is replaced without notice. MoverSinReemplazarAsync keeps it
        // instead.
        File.Move(origen, destino, overwrite: true);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> MoverSinReemplazarAsync(string origenRelativa, string destinoRelativa, CancellationToken ct)
    {
        var origen = RutaCompleta(origenRelativa);
        var destino = RutaCompleta(destinoRelativa);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        try
        {
            // False is returned only when both files still exist, meaning the destination was
            // taken. Any other IOException, such as a missing origin, propagates.
            File.Move(origen, destino, overwrite: false);
            return Task.FromResult(true);
        }
        catch (IOException) when (File.Exists(destino) && File.Exists(origen))
        {
            // El destino ya estaba ocupado: el origen se queda donde está.
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> ListarTemporales(TimeSpan antiguedadMinima)
    {
        if (!Directory.Exists(_raiz))
        {
            return [];
        }
        // Write times are read in UTC, so the limit is UTC too. With a one-hour minimum age, files
        // written in the last hour are left out as possibly still being written.
        var limite = DateTime.UtcNow - antiguedadMinima;
        return Directory
            .EnumerateFiles(_raiz, "*.tmp-*", SearchOption.AllDirectories)
            .Where(ruta => File.GetLastWriteTimeUtc(ruta) < limite)
            .Select(ruta => Path.GetRelativePath(_raiz, ruta).Replace('\\', '/'))
            .OrderBy(ruta => ruta, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Recorre el almacén conforme se piden los archivos y sólo baja a las carpetas
    /// cuyo nombre es numérico: el mismo criterio de <see cref="BorrarCarpetasVaciasViejas"/>,
    /// para que la enumeración y el borrado del residuo miren el mismo conjunto de
    /// carpetas. Los puntos de reanálisis no se siguen, para no bajar a una
    /// carpeta de otra clase vía un enlace de dentro del almacén.
    /// </summary>
    public IEnumerable<string> EnumerarXmlViejos()
    {
        if (!Directory.Exists(_raiz))
        {
            yield break;
        }
        // Only top-level folders with all-digit names are walked, the same set that
        // BorrarCarpetasVaciasViejas prunes.
        foreach (var carpeta in CarpetasViejas())
        {
            // El recorrido se hace a mano para tolerar lo que desaparece a media
            // lectura (una carpeta recién borrada por otra corrida).
            var pendientes = new Stack<string>();
            pendientes.Push(carpeta);
            while (pendientes.Count > 0)
            {
                var (subcarpetas, archivos) = ListarSeguro(pendientes.Pop());
                foreach (var subcarpeta in subcarpetas)
                {
                    // Reparse points are never pushed, so a link cannot lead the walk out of these
                    // folders or into a loop.
                    if (!EsPuntoDeReanalisis(subcarpeta))
                    {
                        pendientes.Push(subcarpeta);
                    }
                }
                foreach (var archivo in archivos)
                {
                    if (string.Equals(Path.GetExtension(archivo), ".xml", StringComparison.OrdinalIgnoreCase)
                        && !EsPuntoDeReanalisis(archivo))
                    {
                        // Paths are returned relative with '/' separators, the form the other
                        // members of this class accept.
                        yield return Path.GetRelativePath(_raiz, archivo).Replace('\\', '/');
                    }
                }
            }
        }
    }

    private static (List<string> Subcarpetas, List<string> Archivos) ListarSeguro(string carpeta)
    {
        try
        {
            // Both listings are materialized inside the try, so errors raised partway through
            // enumeration are caught too, not just those at the start.
            return (Directory.EnumerateDirectories(carpeta).ToList(), Directory.EnumerateFiles(carpeta).ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // La carpeta desapareció o no se pudo leer: la corrida sigue con lo demás.
            return ([], []);
        }
    }

    /// <inheritdoc />
    public void BorrarCarpetasVaciasViejas()
    {
        if (!Directory.Exists(_raiz))
        {
            return;
        }
        foreach (var carpeta in CarpetasViejas())
        {
            BorrarSiVacia(carpeta);
        }
    }

    /// <summary>
    /// Las carpetas de primer nivel cuyo nombre es sólo dígitos y que no son punto
    /// de reanálisis.
    /// </summary>
    private IEnumerable<string> CarpetasViejas()
    {
        List<string> carpetas;
        try
        {
            // The listing is materialized inside the try. An unreadable root yields no folders, so
            // both enumeration and pruning do nothing.
            carpetas = Directory.EnumerateDirectories(_raiz).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        return carpetas.Where(directorio =>
        {
            var nombre = Path.GetFileName(directorio);
            // "2024" qualifies, while "2024a" or an empty name does not. Non-ASCII digits are not
            // accepted.
            return nombre is { Length: > 0 }
                && nombre.All(char.IsAsciiDigit)
                && !EsPuntoDeReanalisis(directorio);
        });
    }

    /// <summary>
    /// Borra la carpeta si queda vacía. No baja a los puntos de reanálisis: si hay
    /// alguno, la carpeta no queda vacía y no se borra.
    /// </summary>
    private static bool BorrarSiVacia(string carpeta)
    {
        // Children are pruned first, so a folder holding only empty subfolders is removed in the
        // same pass. The recursive result is ignored because the check below reads the folder
        // again.
        foreach (var subcarpeta in Directory.EnumerateDirectories(carpeta))
        {
            if (!EsPuntoDeReanalisis(subcarpeta))
            {
                BorrarSiVacia(subcarpeta);
            }
        }
        // Any remaining entry keeps the folder, including a leftover temporary file or a reparse
        // point that was not descended into.
        if (Directory.EnumerateFileSystemEntries(carpeta).Any())
        {
            return false;
        }
        Directory.Delete(carpeta);
        return true;
    }

    private static bool EsPuntoDeReanalisis(string ruta)
    {
        try
        {
            // The attributes are flags, so the reparse bit is tested on its own.
            return (File.GetAttributes(ruta) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Se tratan como punto de reanálisis para no seguirse al bajar ni borrarse al podar.
            return true;
        }
    }

    private string RutaCompleta(string rutaRelativa)
    {
        // GetFullPath resolves ".." segments before the comparison. A rooted rutaRelativa makes
        // Combine return it unchanged, and it is then rejected below.
        var destino = Path.GetFullPath(Path.Combine(_raiz, rutaRelativa));
        var relativa = Path.GetRelativePath(_raiz, destino);
        // "../x" or a path on another drive gives a relative path outside the root and is refused,
        // while "2024/a.xml" passes.
        if (relativa.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relativa))
        {
            throw new UnauthorizedAccessException($"La ruta '{rutaRelativa}' queda fuera del almacén de archivos.");
        }
        return destino;
    }
}
