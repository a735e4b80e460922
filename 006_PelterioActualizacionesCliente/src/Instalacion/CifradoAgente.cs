using System.Security.Cryptography;
using System.Text;

namespace Pelterio.Actualizaciones.Cliente.Instalacion;

/// <summary>
/// Descifra y cifra las contraseñas de SQL Server que se envían al agente:
/// AES-GCM de 256 bits con nonce de 12 bytes y etiqueta de 16.
/// </summary>
public sealed class CifradoAgente
{
    /// <summary>
    /// Nombre de la variable de entorno que guarda la llave maestra.
    /// </summary>
    public const string VariableLlaveMaestra = "DESCARGAXML_MASTER_KEY";

    private const int TamNonce = 12;
    private const int TamTag = 16;
    private const int TamLlave = 32;
    private readonly byte[] _llave;

    public CifradoAgente(string llaveBase64)
    {
        try
        {
            _llave = Convert.FromBase64String(llaveBase64);
        }
        catch (FormatException e)
        {
            // Wrapped so that a bad key surfaces as a CryptographicException, like every other
            // failure in this class.
            throw new CryptographicException("La llave maestra debe venir en base64.", e);
        }

        // Only 256-bit keys are accepted: 32 bytes, which is 44 base64 characters.
        if (_llave.Length != TamLlave)
        {
            throw new CryptographicException(
                "La llave maestra debe ser de 32 bytes (256 bits) codificada en base64.");
        }
    }

    /// <summary>Descifra un token con formato <c>[nonce | tag | ciphertext]</c>.</summary>
    public string Descifrar(string token)
    {
        byte[] datos;
        try
        {
            datos = Convert.FromBase64String(token);
        }
        catch (FormatException e)
        {
            throw new CryptographicException("Token cifrado inválido.", e);
        }

        // The minimum is 28 bytes, a nonce plus a tag with an empty ciphertext, which decrypts to
        // an empty string.
        if (datos.Length < TamNonce + TamTag)
        {
            throw new CryptographicException("Token cifrado inválido: longitud insuficiente.");
        }

        var nonce = datos.AsSpan(0, TamNonce);
        var tag = datos.AsSpan(TamNonce, TamTag);
        var cipherbytes = datos.AsSpan(TamNonce + TamTag);
        // GCM keeps lengths, so the plaintext is exactly as long as the ciphertext.
        var plainbytes = new byte[cipherbytes.Length];

        try
        {
            // A wrong key or any altered byte of the nonce, tag or ciphertext fails here.
            using var aesGcm = new AesGcm(_llave, TamTag);
            aesGcm.Decrypt(nonce, cipherbytes, tag, plainbytes);
        }
        catch (AuthenticationTagMismatchException e)
        {
            throw new CryptographicException(
                "Fallo en la desencriptación: la etiqueta de autenticación no coincide.", e);
        }

        return Encoding.UTF8.GetString(plainbytes);
    }

    /// <summary>Cifra un texto con el mismo formato que espera <see cref="Descifrar"/>.</summary>
    public string Cifrar(string texto)
    {
        var plainbytes = Encoding.UTF8.GetBytes(texto);
        // A fresh random nonce on every call, since GCM must never reuse a nonce with the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(TamNonce);
        var cipherbytes = new byte[plainbytes.Length];
        var tag = new byte[TamTag];

        using var aesGcm = new AesGcm(_llave, TamTag);
        aesGcm.Encrypt(nonce, plainbytes, cipherbytes, tag);

        // This is the same layout Descifrar reads. Example: 5 bytes of text give 12 + 16 + 5 = 33
        // bytes, or 44 base64 characters.
        var formato = new byte[TamNonce + TamTag + cipherbytes.Length];
        nonce.CopyTo(formato, 0);
        tag.CopyTo(formato, TamNonce);
        cipherbytes.CopyTo(formato, TamNonce + TamTag);
        return Convert.ToBase64String(formato);
    }
}

/// <summary>Datos de conexión con la contraseña aún cifrada.</summary>
public sealed record ConfiguracionSqlAgente(
    string Servidor, string Base, string Usuario, string PasswordCifrado);

/// <summary>Datos de conexión SQL Server ya descifrados y listos para usar.</summary>
public sealed record DatosSqlAgente(
    string Servidor, string Base, string Usuario, string Password);

/// <summary>Dirección base de la API DALRIREN para el agente.</summary>
public sealed record DalrirenAgente(string BaseUrl);
