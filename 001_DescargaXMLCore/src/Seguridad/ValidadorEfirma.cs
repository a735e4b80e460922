using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Seguridad;

/// <summary>
/// Valida una e.firma antes de guardarla: que el <c>.cer</c> sea vigente y de
/// firma (no un CSD), que la llave corresponda al certificado y que el RFC del
/// certificado sea el de la empresa a la que se le quiere asociar.
/// </summary>
public static class ValidadorEfirma
{
    /// OID X.500 del campo serialNumber (RFC) en un certificado del SAT.
    private const string OidRfc = "2.5.4.45";

    /// <summary>
    /// OID del campo <c>OU</c>. Si viene con valor, el certificado es un CSD:
    /// una factura se firma con la e.firma, no con el sello digital.
    /// </summary>
    private const string OidUnidadOrganizacional = "2.5.4.11";

    /// <summary>
    /// RFC del titular. Las personas morales traen además un representante
    /// (<c>RFC del representante / CURP</c>): en ese caso se devuelve solo la
    /// parte del titular, que es con la que se buscan las facturas.
    /// </summary>
    public static string ExtraerRfc(byte[] cer)
    {
        using var certificado = X509CertificateLoader.LoadCertificate(cer);
        foreach (var rdn in certificado.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // Only the first serialNumber attribute in the subject is read; any later one is
            // ignored.
            if (rdn.GetSingleElementType().Value != OidRfc)
                continue;

            // A missing value becomes an empty string, so the method then returns an empty RFC
            // instead of throwing.
            var valor = rdn.GetSingleElementValue() ?? "";
            // "RFC / CURP" → el RFC es lo que va antes del " / ".
            var separador = valor.IndexOf(" / ", StringComparison.Ordinal);
            // Trimming and upper-casing mean spacing or letter case in the certificate never
            // changes the returned RFC.
            return (separador >= 0 ? valor[..separador] : valor).Trim().ToUpperInvariant();
        }

        throw new ArgumentException("El certificado no contiene un RFC; ¿es una e.firma del SAT?");
    }

    /// <param name="ahoraUtc">El <c>DateTime</c> debe ser UTC (Kind=Utc); los valores no-UTC no son válidos.</param>
    public static void ValidarCertificado(byte[] cer, DateTime ahoraUtc)
    {
        using var certificado = X509CertificateLoader.LoadCertificate(cer);

        // NotBefore and NotAfter come back in local time. Converting them lets them be compared
        // with ahoraUtc, which is why that argument must have Kind=Utc.
        var desde = certificado.NotBefore.ToUniversalTime();
        var hasta = certificado.NotAfter.ToUniversalTime();

        // Both bounds are inclusive: a certificate whose NotAfter equals ahoraUtc still passes.
        if (hasta < ahoraUtc)
            throw new ArgumentException(
                $"La e.firma venció el {Fecha(hasta)}; súbela renovada.");

        if (desde > ahoraUtc)
            throw new ArgumentException(
                $"La e.firma aún no es vigente (desde el {Fecha(desde)}).");

        foreach (var rdn in certificado.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            // Any non-blank OU rejects the certificate, but an OU that is present and blank is
            // accepted.
            if (rdn.GetSingleElementType().Value == OidUnidadOrganizacional
                && !string.IsNullOrWhiteSpace(rdn.GetSingleElementValue()))
                throw new ArgumentException(
                    "Ese certificado es un sello digital (CSD); se necesita la e.firma.");
        }
    }

    // Las fechas se muestran en hora de México.
    private static string Fecha(DateTime utc) =>
        HoraMexico.DesdeUtc(utc).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Comprueba que la llave privada (PKCS#8 cifrado) abre con la contraseña
    /// y que corresponde al certificado.
    /// </summary>
    public static void ValidarLlave(byte[] cer, byte[] key, string password)
    {
        using var certificado = X509CertificateLoader.LoadCertificate(cer);
        using var rsa = System.Security.Cryptography.RSA.Create();

        try
        {
            // A wrong password and a malformed .key both throw here, and both are reported as a
            // wrong password.
            rsa.ImportEncryptedPkcs8PrivateKey(password, key, out _);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new ArgumentException("La contraseña de la llave privada es incorrecta.");
        }

        // CopyWithPrivateKey throws ArgumentException when the key's public part differs from the
        // certificate's.
        try
        {
            // libera la copia: no se usa para nada, solo para probar que casan.
            using var prueba = certificado.CopyWithPrivateKey(rsa);
        }
        catch (ArgumentException)
        {
            throw new ArgumentException("El .key no corresponde al .cer.");
        }
    }
}
