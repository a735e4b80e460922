using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DescargaXML.Sat;

/// <summary>
/// Arma el <see cref="X509Certificate2"/> con llave privada a partir del .cer DER (SAT) y el .key cifrado PKCS#8.
/// </summary>
public static class EfirmaCertificadoBuilder
{
    public static X509Certificate2 Construir(byte[] cer, byte[] key, string password)
    {
        using var certificadoBase = X509CertificateLoader.LoadCertificate(cer);

        using var llaveRsa = RSA.Create();
        // A wrong password or a non-PKCS#8 key throws here, before any call to the SAT.
        llaveRsa.ImportEncryptedPkcs8PrivateKey(password, key, out _);

        // The caller owns and disposes the returned certificate.
        return certificadoBase.CopyWithPrivateKey(llaveRsa);
    }
}
