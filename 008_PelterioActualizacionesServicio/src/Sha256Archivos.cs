using System.Security.Cryptography;

namespace Pelterio.Actualizaciones.Servicio;

public static class Sha256Archivos
{
    /// <summary>SHA-256 del archivo en hexadecimal minúsculo, como los nombra el manifiesto.</summary>
    public static string De(string ruta)
    {
        using var flujo = File.OpenRead(ruta);
        return Convert.ToHexString(SHA256.HashData(flujo)).ToLowerInvariant();
    }
}
