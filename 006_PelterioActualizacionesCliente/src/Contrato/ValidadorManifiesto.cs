/*
 * Checks a manifest's structure and gathers every problem as a readable message, without stopping
 * at the first one. It checks both version strings and how they relate, then each file entry's
 * relative path, hash and size, plus duplicate entries, then each step's file name and hash. No
 * installed version is involved, so a manifest can pass here and still be rejected by the
 * acceptance rules.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

public static class ValidadorManifiesto
{
    // Devuelve todos los problemas del manifiesto de una vez; una lista vacía
    // indica que es utilizable.
    public static IReadOnlyList<string> Validar(ManifiestoVersion manifiesto)
    {
        var errores = new List<string>();

        var versionValida = VersionProducto.TryParse(manifiesto.Version, out var version);
        if (!versionValida)
        {
            errores.Add($"Versión inválida: {manifiesto.Version}.");
        }

        var minimaValida = VersionProducto.TryParse(manifiesto.VersionMinima, out var minima);
        if (!minimaValida)
        {
            errores.Add($"Versión mínima inválida: {manifiesto.VersionMinima}.");
        }

        // The comparisons run only when both versions parse. An unparsable version therefore
        // yields one message and no follow-on comparison errors.
        if (versionValida && minimaValida)
        {
            if (minima > version)
            {
                errores.Add($"La versión mínima {minima} es mayor que la versión {version}.");
            }

            // Example: version 2.1.0 with minimum 1.9.0 is flagged. Version 2.0.0 may keep a lower
            // minimum, because the test needs a version strictly above the 2.0.0 baseline.
            if (version > VersionProducto.LineaBase && minima < VersionProducto.LineaBase)
            {
                errores.Add(
                    $"La versión {version} debe tener como versión mínima "
                    + $"{VersionProducto.LineaBase} o superior.");
            }
        }

        if (manifiesto.Archivos == null)
        {
            errores.Add("Faltan los archivos.");
        }
        else
        {
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var archivo in manifiesto.Archivos)
            {
                if (archivo is null)
                {
                    errores.Add("Archivo vacío.");
                    continue;
                }

                ValidarArchivo(archivo, errores);
                // The key joins the enum's number and the path, and comparison ignores case. So
                // sitio a/B.dll and sitio a/b.dll count as duplicates, while the same path under
                // two destinations does not.
                if (!vistos.Add($"{(int)archivo.Destino}|{archivo.Ruta}"))
                {
                    errores.Add($"Archivo duplicado: {archivo.Destino} {archivo.Ruta}.");
                }
            }
        }

        if (manifiesto.Pasos == null)
        {
            errores.Add("Faltan los pasos.");
        }
        else
        {
            foreach (var paso in manifiesto.Pasos)
            {
                // A null step and a step with a null Archivo both produce this one message, and
                // the name and hash checks are skipped.
                if (paso?.Archivo is null)
                {
                    errores.Add("Paso sin archivo.");
                    continue;
                }

                ValidarPaso(paso, errores);
            }
        }

        return errores;
    }

    private static void ValidarArchivo(ArchivoManifiesto archivo, List<string> errores)
    {
        var ruta = archivo.Ruta;

        // Only the first failing path rule is reported. The hash and size checks below run
        // whatever the path result.
        if (string.IsNullOrEmpty(ruta))
        {
            errores.Add($"Ruta vacía en {archivo.Destino}.");
        }
        else if (ruta.Contains('\\'))
        {
            errores.Add($"La ruta {ruta} usa \\ como separador; debe usar /.");
        }
        else if (ruta.StartsWith('/') || ruta.Contains(':'))
        {
            errores.Add($"La ruta {ruta} no puede ser absoluta.");
        }
        else
        {
            var trozos = ruta.Split('/');
            // Splitting on / exposes empty segments, such as those in a//b or after a trailing
            // slash, as well as . and .. segments.
            if (trozos.Any(s => s is "" or "." or ".."))
            {
                errores.Add($"La ruta {ruta} contiene segmentos no permitidos.");
            }
            else if (archivo.Destino == DestinoArchivo.Sitio && Preservados.EsPreservado(trozos[0]))
            {
                // Only Sitio paths are checked against the preserved names, and only their first
                // segment. So logs/x.txt is refused, but a/logs/x.txt passes.
                errores.Add($"La ruta {ruta} apunta a datos del cliente.");
            }
        }

        if (!EsSha256(archivo.Sha256))
        {
            errores.Add($"SHA-256 inválido para {ruta}.");
        }

        if (archivo.Tamano < 0)
        {
            errores.Add($"Tamaño negativo para {ruta}.");
        }
    }

    private static void ValidarPaso(PasoEspecial paso, List<string> errores)
    {
        var nombre = paso.Archivo.Nombre;
        // A step file name must be a single plain segment, with no separator of either kind.
        if (nombre is null or "" or "." or ".." || nombre.Contains('/') || nombre.Contains('\\'))
        {
            errores.Add($"Nombre de archivo de paso inválido: {nombre}.");
        }

        if (!EsSha256(paso.Archivo.Sha256))
        {
            errores.Add($"SHA-256 inválido para el paso {nombre}.");
        }
    }

    private static bool EsSha256(string? texto)
    {
        // Accepts exactly 64 characters of lowercase hexadecimal; a hash written with uppercase
        // A-F fails.
        return texto is { Length: 64 } && texto.All(c =>
            c is (>= 'a' and <= 'f') or (>= '0' and <= '9'));
    }
}
