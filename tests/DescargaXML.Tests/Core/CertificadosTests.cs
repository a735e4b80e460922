/*
 * Tests ValidadorCertificado and CertificadoManual with self-signed RSA certificates generated in
 * memory. The certificates are valid for all of 2026 and are checked against a fixed Ahora within
 * that range. The checks cover the password, the validity dates, domain coverage including
 * wildcards, a missing private key, a certificate and key pair given as PEM or DER, and a
 * serialized payload turned back into a PFX.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DescargaXML.Core.Certificados;

namespace DescargaXML.Tests.Core;

public class CertificadosTests
{
    /// <summary>
    /// June 1 2026 falls inside the 2026-01-01 to 2027-01-01 window set in Certificado.
    /// </summary>
    private static readonly DateTime Ahora = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The first name becomes the CN, and every name is added to the SAN as a DNS name.
    /// </summary>
    private static X509Certificate2 Certificado(params string[] nombres)
    {
        using var llave = RSA.Create(2048);
        var solicitud = new CertificateRequest("CN=" + nombres[0], llave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in nombres) san.AddDnsName(n);
        solicitud.CertificateExtensions.Add(san.Build());
        return solicitud.CreateSelfSigned(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero));
    }

    /// <summary>
    /// Fills only the PFX bytes and password and leaves the other three inputs null.
    /// </summary>
    private static ArchivoCertificadoManual Pfx(byte[] pfx, string? contrasena) => new(pfx, contrasena, null, null, null);

    [Fact]
    public void UnPfxSeValidaPorContrasenaVigenciaYDominio()
    {
        using var certificado = Certificado("www.ejemplo.mx");
        var pfx = certificado.Export(X509ContentType.Pkcs12, "clave");

        var (bueno, payload) = ValidadorCertificado.ValidarManual(Pfx(pfx, "clave"), "WWW.ejemplo.mx", Ahora);
        Assert.True(bueno.Valido);
        // Because the certificate is self-signed, the Emisor equals its CN.
        Assert.Equal((certificado.Thumbprint, "www.ejemplo.mx"), (bueno.Huella, bueno.Emisor));
        Assert.Equal("WWW.ejemplo.mx", payload!.Dominio);

        Assert.Equal("La contraseña no abre el archivo o el archivo está dañado.",
            ValidadorCertificado.ValidarManual(Pfx(pfx, "otra"), "www.ejemplo.mx", Ahora).Resultado.Error);
        // A null password is reported as needing a password and yields no payload, rather than as
        // a wrong password.
        var sinContrasena = ValidadorCertificado.ValidarManual(Pfx(pfx, null), "www.ejemplo.mx", Ahora);
        Assert.True(sinContrasena.Resultado.RequiereContrasena);
        Assert.Null(sinContrasena.Payload);
        // A date after the end of the window gives the expired error, and a date before its start
        // gives the not-yet-valid error.
        Assert.Equal("El certificado ya venció.", ValidadorCertificado.ValidarPfx(pfx, "clave", "www.ejemplo.mx", new DateTime(2027, 2, 1)).Error);
        Assert.Equal("El certificado todavía no es válido.", ValidadorCertificado.ValidarPfx(pfx, "clave", "www.ejemplo.mx", new DateTime(2025, 2, 1)).Error);
        // The bare "ejemplo.mx" is not in the SAN, so it is not covered.
        Assert.Contains("no cubre el dominio", ValidadorCertificado.ValidarPfx(pfx, "clave", "ejemplo.mx", Ahora).Error);
        Assert.False(ValidadorCertificado.ValidarManual(Pfx(pfx, "clave"), " ", Ahora).Resultado.Valido);

        // Sin la llave privada no sirve para HTTPS.
        using var publico = X509CertificateLoader.LoadCertificate(certificado.RawData);
        Assert.Equal("El certificado no trae la llave privada.",
            ValidadorCertificado.ValidarPfx(publico.Export(X509ContentType.Pkcs12, "clave"), "clave", "www.ejemplo.mx", Ahora).Error);
    }

    [Fact]
    public void UnComodinCubreSoloUnNivel()
    {
        using var comodin = Certificado("*.ejemplo.mx");
        // A trailing dot on the host is accepted.
        Assert.True(ValidadorCertificado.CubreDominio(comodin, "www.ejemplo.mx."));
        Assert.False(ValidadorCertificado.CubreDominio(comodin, "ejemplo.mx"));
        // A wildcard stands for exactly one label, so it covers neither the bare domain nor two
        // levels down.
        Assert.False(ValidadorCertificado.CubreDominio(comodin, "a.b.ejemplo.mx"));
        Assert.False(ValidadorCertificado.CubreDominio(comodin, "wwwejemplo.mx"));
    }

    [Fact]
    public void CertificadoYLlaveEnPemSeConviertenEnUnPfxQueAbre()
    {
        using var certificado = Certificado("www.ejemplo.mx");
        var certificadoPem = certificado.ExportCertificatePem();
        var llavePem = certificado.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem();
        // The second certificate has the same name but its own key, which gives a key that does
        // not belong to the first certificate.
        using var otro = Certificado("www.ejemplo.mx");
        var otraLlave = otro.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem();

        // El certificado puede venir en DER; la llave ajena no corresponde.
        var (resultado, payload) = ValidadorCertificado.ValidarManual(
            new(null, null, certificado.RawData, Encoding.UTF8.GetBytes(llavePem), null), "www.ejemplo.mx", Ahora);
        Assert.True(resultado.Valido);
        Assert.StartsWith("La llave no corresponde", ValidadorCertificado.ValidarManual(
            new(null, null, Encoding.UTF8.GetBytes(certificadoPem), Encoding.UTF8.GetBytes(otraLlave), null), "www.ejemplo.mx", Ahora).Resultado.Error);
        // A certificate with no key at all is invalid.
        Assert.False(ValidadorCertificado.ValidarManual(new(null, null, Encoding.UTF8.GetBytes(certificadoPem), null, null), "www.ejemplo.mx", Ahora).Resultado.Valido);

        // The payload is serialized and deserialized before Preparar, which returns PFX bytes,
        // their password and a result.
        var (pfx, contrasena, preparado) = CertificadoManual.Preparar(PayloadCertificadoManual.Deserializar(payload!.Serializar()), Ahora);
        Assert.True(preparado.Valido);
        // The returned password opens the PFX, which holds the same certificate together with its
        // private key.
        using var abierto = X509CertificateLoader.LoadPkcs12(pfx, contrasena);
        Assert.Equal(certificado.Thumbprint, abierto.Thumbprint);
        Assert.True(abierto.HasPrivateKey);

        // Once the certificate has expired, Preparar throws instead of returning an invalid
        // result.
        Assert.Throws<InvalidOperationException>(() => CertificadoManual.Preparar(payload, new DateTime(2027, 2, 1)));
    }
}
