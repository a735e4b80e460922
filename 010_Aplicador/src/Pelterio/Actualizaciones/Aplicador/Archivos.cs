using System.IO;
using System.Security.Cryptography;

namespace Pelterio.Actualizaciones.Aplicador;

/// <summary>
/// E/S del aplicador: verificación y copia de archivos.
/// </summary>
public static class Archivos
{
    public static string ValidarSha(string sha256)
    {
        // Only lowercase hex is accepted, which matches the format CalcularSha256 produces. 64
        // characters hold 32 bytes.
        if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigitLower))
        {
            throw new InvalidDataException("SHA-256 no válido: " + sha256);
        }

        return sha256;
    }

    public static string CalcularSha256(string ruta)
    {
        using var stream = File.OpenRead(ruta);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static void Copiar(string origen, string destino)
    {
        var carpeta = Path.GetDirectoryName(destino);
        if (!string.IsNullOrEmpty(carpeta))
        {
            Directory.CreateDirectory(carpeta);
        }

        // An existing destination is overwritten. Missing parent folders are created first.
        File.Copy(origen, destino, overwrite: true);
    }

    /// <summary>
    /// Combina la raíz con una ruta relativa y verifica que no salga de ella. Las rutas
    /// relativas vienen de un plan que podría estar corrupto.
    /// </summary>
    public static string Contenida(string raiz, string ruta)
    {
        // The trailing separator prevents a sibling prefix match: "C:\app" would otherwise accept
        // "C:\app2\x".
        var raizCompleta = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raiz)) + Path.DirectorySeparatorChar;
        var combinada = Path.GetFullPath(Path.Combine(raizCompleta, ruta.Replace('/', Path.DirectorySeparatorChar)));

        // The comparison ignores case, as Windows paths do. The length check rejects "" and ".",
        // which resolve to the root itself. For example, "../x" under "C:\app" resolves to "C:\x"
        // and is rejected.
        if (!combinada.StartsWith(raizCompleta, StringComparison.OrdinalIgnoreCase) || combinada.Length <= raizCompleta.Length)
        {
            throw new InvalidDataException("La ruta " + ruta + " sale de la carpeta de destino.");
        }

        return combinada;
    }
}
