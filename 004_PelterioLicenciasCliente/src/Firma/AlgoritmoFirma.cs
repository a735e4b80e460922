using System.Security.Cryptography;

namespace Pelterio.Licencias.Cliente.Firma;

/// <summary>
/// Parámetros comunes de firma y separación de dominio para los comprobantes
/// de registro.
/// </summary>
internal static class AlgoritmoFirma
{
    /// <summary>Formato de firma ECDSA usado en todos los sobres.</summary>
    public const DSASignatureFormat Formato = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

    /// <summary>Devuelve los bytes del registro precedidos por el prefijo de dominio.</summary>
    public static byte[] BytesRegistro(byte[] datos) => [.. PrefijoRegistro, .. datos];

    /// <summary>
    /// Changing these bytes invalidates every issued registration receipt. They keep a registration
    /// signature from verifying as a license signature.
    /// </summary>
    private static readonly byte[] PrefijoRegistro = "dcal-registro-v1\n"u8.ToArray();
}
