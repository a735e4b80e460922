namespace Pelterio.Licencias.Cliente.Firma;

/// <summary>
/// Llaves públicas embebidas en el binario del cliente. El kid indica cuál
/// usar; si llega una licencia firmada con un kid que no conocemos, la
/// licencia se trata como inválida. Para rotar la llave se distribuye una
/// nueva versión del cliente.
/// </summary>
public static class LlavesPublicas
{
    /// <summary>Llaves admitidas en producción, indexadas por kid.</summary>
    public static readonly IReadOnlyDictionary<string, string> Produccion = new Dictionary<string, string>
    {
        ["dcal-2026-10"] = """
            -----BEGIN PUBLIC KEY-----
            MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYOcIVZatX/FyVEzssZ3u7g8+8LAH
            PnH4nVc3ThsS9HB+89eS56eiIaRkMAXVCe8h2vrpyr7TiAlVb9vAL4xDkw==
            -----END PUBLIC KEY-----
            """,
    };
}
