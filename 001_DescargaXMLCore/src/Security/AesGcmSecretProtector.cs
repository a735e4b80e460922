using System.Security.Cryptography;
using System.Text;

namespace DescargaXML.Core.Security;

/// <summary>
/// Protege los secretos guardados en la base (la contraseña de e.firma de las
/// empresas). Usa AES-256-GCM: además de la confidencialidad, la etiqueta de
/// autenticación (tag) hace que cualquier alteración del dato cifrado falle al
/// desencriptar, y el nonce aleatorio evita que dos valores iguales produzcan
/// el mismo criptograma. La clave maestra se recibe en base64.
///
/// Formato del token: base64(nonce[12] + tag[16] + ciphertext).
/// </summary>
public sealed class AesGcmSecretProtector : ISecretProtector
{
    /// <summary>Tamaño del nonce en bytes (96 bits, tamaño óptimo para GCM).</summary>
    private const int TamNonce = 12;

    /// <summary>Tamaño de la etiqueta de autenticación en bytes (128 bits).</summary>
    private const int TamTag = 16;

    private readonly byte[] _clave;

    /// <param name="claveMaestraBase64">
    /// Clave maestra en base64 (decodifica a 32 bytes).
    /// </param>
    public AesGcmSecretProtector(string claveMaestraBase64)
    {
        byte[] clave;
        try
        {
            clave = Convert.FromBase64String(claveMaestraBase64);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("La clave maestra debe venir en base64.",
                nameof(claveMaestraBase64), ex);
        }

        // AES-256 needs exactly 32 bytes. Checking here makes a bad key fail at construction
        // rather than on first use.
        if (clave.Length != 32)
        {
            throw new ArgumentException(
                "La clave maestra debe ser de 32 bytes (256 bits) codificada en base64.",
                nameof(claveMaestraBase64));
        }

        _clave = clave;
    }

    /// <inheritdoc />
    public string Protect(string plaintext)
    {
        var plano = Encoding.UTF8.GetBytes(plaintext);
        // Each call gets a fresh random nonce. With GCM, reusing a nonce under the same key breaks
        // both confidentiality and the tag, so the nonce must never be fixed or derived.
        var nonce = RandomNumberGenerator.GetBytes(TamNonce);
        var ciphertext = new byte[plano.Length];
        var tag = new byte[TamTag];

        using var aesGcm = new AesGcm(_clave, TamTag);
        aesGcm.Encrypt(nonce, plano, ciphertext, tag);

        // Unprotect slices the token with these same offsets. For example, a 10-byte plaintext
        // gives 12+16+10 = 38 bytes, which is 52 base64 characters.
        var token = new byte[TamNonce + TamTag + ciphertext.Length];
        nonce.CopyTo(token, 0);
        tag.CopyTo(token, TamNonce);
        ciphertext.CopyTo(token, TamNonce + TamTag);

        return Convert.ToBase64String(token);
    }

    /// <inheritdoc />
    public string Unprotect(string token)
    {
        byte[] datos;
        try
        {
            datos = Convert.FromBase64String(token);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Token cifrado inválido.", ex);
        }

        // 28 bytes is the minimum. An empty plaintext protects to exactly nonce plus tag and
        // unprotects back to an empty string.
        if (datos.Length < TamNonce + TamTag)
            throw new CryptographicException("Token cifrado inválido: longitud insuficiente.");

        var nonce = datos.AsSpan(0, TamNonce);
        var tag = datos.AsSpan(TamNonce, TamTag);
        var ciphertext = datos.AsSpan(TamNonce + TamTag);

        var plano = new byte[ciphertext.Length];
        try
        {
            using var aesGcm = new AesGcm(_clave, TamTag);
            // A wrong master key fails here in the same way as tampered data.
            aesGcm.Decrypt(nonce, ciphertext, tag, plano);
        }
        catch (AuthenticationTagMismatchException ex)
        {
            // Rethrown as the base CryptographicException, so callers catch one type for bad
            // base64, short tokens and tag failures.
            throw new CryptographicException(
                "Fallo en la desencriptación: la etiqueta de autenticación no coincide.", ex);
        }

        return Encoding.UTF8.GetString(plano);
    }
}
