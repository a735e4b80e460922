namespace Pelterio.Actualizaciones.Cliente.Diferencias;

using Pelterio.Actualizaciones.Cliente.Contrato;
using System.Security.Cryptography;

/// <summary>
/// Estado real del disco: computa por demanda el SHA256 de cada archivo contra la
/// raíz de su destino.
/// </summary>
public sealed class HashesEnDisco : IHashesInstalados
{
    private readonly IReadOnlyDictionary<DestinoArchivo, string> _raices;

    /// <param name="raices">Raíz de disco de cada destino con rutas conocidas.</param>
    public HashesEnDisco(IReadOnlyDictionary<DestinoArchivo, string> raices) =>
        _raices = raices;

    /// <inheritdoc />
    public string? Sha256De(DestinoArchivo destino, string ruta)
    {
        // A destination without a root reports null, so its files always download.
        if (!_raices.TryGetValue(destino, out var raiz))
        {
            return null;
        }

        // Manifest paths use '/'; convert to the platform separator.
        var completa = Path.Combine(raiz, ruta.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(completa))
        {
            return null;
        }

        using var flujo = File.OpenRead(completa);
        // Lowercase hex, because the calculator compares hashes ordinally.
        return Convert.ToHexString(SHA256.HashData(flujo)).ToLowerInvariant();
    }
}
