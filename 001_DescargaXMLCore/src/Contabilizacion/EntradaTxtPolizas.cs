using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Un TXT de pólizas guardado, pendiente de descargarse.
/// </summary>
/// <param name="UsuarioId">Usuario al que le pertenece.</param>
/// <param name="EmpresaId">Empresa de la que se tomaron los datos.</param>
/// <param name="NombreArchivo">Nombre con el que se sugiere guardar.</param>
/// <param name="Contenido">Bytes del archivo ya codificado.</param>
/// <param name="VenceUtc">Momento a partir del cual el enlace deja de servir.</param>
/// <param name="TipoContenido">Cabecera <c>Content-Type</c> con la que se entrega el archivo.</param>
public sealed record EntradaTxtPolizas(
    int UsuarioId,
    int EmpresaId,
    string NombreArchivo,
    byte[] Contenido,
    DateTime VenceUtc,
    string TipoContenido = "text/plain; charset=windows-1252");

/// <summary>
/// Enlaces descargables de TXT de pólizas, guardados en memoria con vigencia.
/// </summary>
/// <remarks>
/// No se persiste: el archivo vive sólo en el caché en memoria hasta que vence.
/// </remarks>
public sealed class EnlacesTxtPolizas(IMemoryCache cache, TimeProvider reloj)
{
    /// <summary>Vigencia del enlace: 24 horas.</summary>
    public static readonly TimeSpan Vigencia = TimeSpan.FromHours(24);

    /// <summary>
    /// Tope de enlaces vivos por usuario. Al rebasarlo se descarta el más viejo, porque cada enlace
    /// guarda en memoria los bytes del archivo.
    /// </summary>
    public const int MaximoEnlacesPorUsuario = 20;

    /// <summary>
    /// The distinct prefix keeps file entries apart from the per-user index keys in the shared
    /// cache.
    /// </summary>
    public static string ClaveCache(string token) => "txt-polizas:" + token;

    private static string ClaveIndiceUsuario(int usuarioId) => "txt-polizas-usuario:" + usuarioId;

    /// <summary>
    /// Token aleatorio de 128 bits en Base64 URL-safe, para que el enlace no se pueda adivinar.
    /// </summary>
    public static string NuevoToken() => Convert.ToBase64String(System.Security.Cryptography
        .RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Valida la forma del token antes de consultarlo, porque viaja por la URL.</summary>
    public static bool EsTokenValido(string? token)
        => token is { Length: 22 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// Guarda el archivo y devuelve su token y cuándo vence.
    /// </summary>
    public (string Token, DateTime VenceUtc) Guardar(int usuarioId, int empresaId, string nombreArchivo,
        byte[] contenido, string tipoContenido = "text/plain; charset=windows-1252")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nombreArchivo);
        ArgumentNullException.ThrowIfNull(contenido);
        ArgumentException.ThrowIfNullOrWhiteSpace(tipoContenido);

        var vence = reloj.GetUtcNow().UtcDateTime + Vigencia;
        var token = NuevoToken();
        cache.Set(ClaveCache(token),
            new EntradaTxtPolizas(usuarioId, empresaId, nombreArchivo, contenido, vence, tipoContenido), Vigencia);
        // The user's index is updated only after the entry is stored.
        RegistrarEnlace(usuarioId, token);

        return (token, vence);
    }

    /// <summary>Recupera el archivo por su token, o null si no existe, venció o es inválido.</summary>
    public EntradaTxtPolizas? Buscar(string? token)
    {
        if (!EsTokenValido(token) || !cache.TryGetValue(ClaveCache(token!), out EntradaTxtPolizas? entrada)
            || entrada is null) return null;

        // This check uses the same clock as Guardar, so an entry the cache still holds is refused
        // once VenceUtc is reached.
        return reloj.GetUtcNow().UtcDateTime >= entrada.VenceUtc ? null : entrada;
    }

    /// <summary>
    /// Anota el token en el índice del usuario y, si rebasa el tope, quita el más viejo. Se quita del
    /// caché, que es donde viven los bytes.
    /// </summary>
    private void RegistrarEnlace(int usuarioId, string token)
    {
        var clave = ClaveIndiceUsuario(usuarioId);
        var lista = cache.GetOrCreate(clave, e => { e.AbsoluteExpirationRelativeToNow = Vigencia; return new List<string>(); })!;

        lock (lista)
        {
            // Tokens whose entries have already expired or been evicted are dropped, so they do
            // not count toward the cap.
            lista.RemoveAll(t => !cache.TryGetValue(ClaveCache(t), out _));
            lista.Add(token);

            // New tokens go at the end, so index 0 is always the oldest. A 21st link removes the
            // first one.
            while (lista.Count > MaximoEnlacesPorUsuario)
            {
                cache.Remove(ClaveCache(lista[0]));
                lista.RemoveAt(0);
            }
        }

        // Setting the index again restarts its 24 hours from this save, so it outlives every token
        // it lists.
        cache.Set(clave, lista, Vigencia);
    }
}
