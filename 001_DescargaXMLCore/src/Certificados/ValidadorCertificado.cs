/*
 * Checks certificates uploaded for the manual HTTPS mode before they are queued. ValidarManual
 * rejects a missing domain or an oversized file, then takes the PFX path when a PFX is present and
 * otherwise the PEM path with certificate and key. Both paths open the certificate and end in
 * Validar, which checks the private key, the validity dates and the domain coverage, in that
 * order. A payload for storage is returned only when validation passes, and the opening and
 * coverage helpers are public for use on their own.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DescargaXML.Core.Certificados;

/// <summary>
/// Validar fills Emisor, VenceUtc and Huella even when a check fails; they stay null when the
/// certificate could not be opened. RequiereContrasena is set only when a PFX failed to open
/// without a password.
/// </summary>
public sealed record ResultadoValidacionCertificado(
    bool Valido,
    string? Error = null,
    bool RequiereContrasena = false,
    string? Emisor = null,
    DateTime? VenceUtc = null,
    string? Huella = null);

/// <summary>
/// Lo que entregó el administrador en el modo manual: o un PFX con su contraseña, o el
/// certificado, la llave y la cadena.
/// </summary>
public sealed record ArchivoCertificadoManual(
    byte[]? Pfx,
    string? Contrasena,
    byte[]? Certificado,
    byte[]? Llave,
    byte[]? Cadena);

/// <summary>
/// Revisa que un certificado sirva para el HTTPS del dominio: que abra, que traiga su llave
/// privada, que esté vigente y que cubra el dominio.
/// </summary>
public static class ValidadorCertificado
{
    /// <summary>El archivo subido en el modo manual: un PFX, o el certificado con su llave.</summary>
    public static (ResultadoValidacionCertificado Resultado, PayloadCertificadoManual? Payload) ValidarManual(
        ArchivoCertificadoManual archivo, string? dominio, DateTime ahora)
    {
        // Same text as the missing-domain reason the service gives.
        if (string.IsNullOrWhiteSpace(dominio))
            return (new ResultadoValidacionCertificado(false, "Primero guarda el dominio del servidor."), null);

        // Null files skip the size check, and each file is held to the limit on its own; the
        // message gives the limit in whole KB by integer division.
        foreach (var datos in new[] { archivo.Pfx, archivo.Certificado, archivo.Llave, archivo.Cadena })
        {
            if (datos is { Length: > ReglasCertificadoHttps.TamanoMaximoArchivo })
                return (new ResultadoValidacionCertificado(false,
                    $"Cada archivo debe pesar a lo más {ReglasCertificadoHttps.TamanoMaximoArchivo / 1024} KB."), null);
        }

        // A non-empty PFX takes priority, and the certificate, key and chain fields are then
        // ignored; the payload keeps the original bytes and password.
        if (archivo.Pfx is { Length: > 0 } pfx)
        {
            var resultado = ValidarPfx(pfx, archivo.Contrasena, dominio, ahora);
            return resultado.Valido
                ? (resultado, new PayloadCertificadoManual(dominio, pfx, archivo.Contrasena, null, null, null))
                : (resultado, null);
        }

        // Without a PFX, both the certificate and the key are required, and the chain is optional.
        if (archivo.Certificado is not { Length: > 0 } || archivo.Llave is not { Length: > 0 })
            return (new ResultadoValidacionCertificado(false,
                "Sube el archivo PFX, o el certificado junto con su llave privada."), null);

        string certificadoPem;
        try
        {
            // APem accepts PEM text or DER bytes; DER that does not parse throws
            // CryptographicException here.
            certificadoPem = APem(archivo.Certificado);
        }
        catch (CryptographicException)
        {
            return (new ResultadoValidacionCertificado(false, "El archivo del certificado no es un certificado válido."), null);
        }
        // The key is passed on as text, and a bad key shows up as an error in ValidarPem.
        var llavePem = Encoding.UTF8.GetString(archivo.Llave);
        var cadenaPem = archivo.Cadena is { Length: > 0 } cadena ? Encoding.UTF8.GetString(cadena) : null;

        // The payload stores the certificate as PEM, converted if it was uploaded as DER, with the
        // key and chain text as uploaded.
        var resultadoPem = ValidarPem(certificadoPem, llavePem, cadenaPem, dominio, ahora);
        return resultadoPem.Valido
            ? (resultadoPem, new PayloadCertificadoManual(dominio, null, null, certificadoPem, llavePem, cadenaPem))
            : (resultadoPem, null);
    }

    /// <summary>Un PFX (PKCS#12) con su contraseña; null prueba sin contraseña.</summary>
    public static ResultadoValidacionCertificado ValidarPfx(byte[] datos, string? contrasena, string dominio, DateTime ahora)
    {
        X509Certificate2 certificado;
        try
        {
            // EphemeralKeySet keeps the private key in memory only, so opening the file here adds
            // no key to the machine's key stores.
            certificado = AbrirCertificado(datos, contrasena, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException)
        {
            // A failed open with a null or empty password is reported as needing a password and
            // sets RequiereContrasena; with a password it is reported as a wrong password or a
            // damaged file.
            return string.IsNullOrEmpty(contrasena)
                ? new ResultadoValidacionCertificado(false, "El archivo pide contraseña o está dañado.", RequiereContrasena: true)
                : new ResultadoValidacionCertificado(false, "La contraseña no abre el archivo o el archivo está dañado.");
        }

        // Disposed once Validar has read what it needs.
        using (certificado)
            return Validar(certificado, dominio, ahora);
    }

    /// <summary>Certificado y llave en PEM, con la cadena intermedia opcional.</summary>
    public static ResultadoValidacionCertificado ValidarPem(
        string certificadoPem, string llavePem, string? cadenaPem, string dominio, DateTime ahora)
    {
        X509Certificate2 certificado;
        try
        {
            // Pairs the key with the certificate; any CryptographicException or ArgumentException
            // is reported with one combined message.
            certificado = X509Certificate2.CreateFromPem(certificadoPem, llavePem);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return new ResultadoValidacionCertificado(false,
                "La llave no corresponde al certificado, o alguno de los dos no es un PEM válido (la llave no debe ir cifrada).");
        }

        using (certificado)
        {
            // The chain is parsed only to reject invalid PEM; the imported certificates are
            // disposed at once and take no part in the checks or the result.
            if (!string.IsNullOrWhiteSpace(cadenaPem))
            {
                try
                {
                    var intermedios = new X509Certificate2Collection();
                    intermedios.ImportFromPem(cadenaPem);
                    foreach (var intermedio in intermedios) intermedio.Dispose();
                }
                catch (CryptographicException)
                {
                    return new ResultadoValidacionCertificado(false, "La cadena no es un PEM de certificados válido.");
                }
            }

            return Validar(certificado, dominio, ahora);
        }
    }

    /// <summary>Abre un PFX; lanza <see cref="CryptographicException"/> si la contraseña no lo abre.</summary>
    public static X509Certificate2 AbrirCertificado(byte[] datos, string? contrasena, X509KeyStorageFlags banderas)
        => X509CertificateLoader.LoadPkcs12(datos, contrasena, banderas);

    /// <summary>Los nombres DNS del certificado (extensión Subject Alternative Name).</summary>
    public static IEnumerable<string> NombresDns(X509Certificate2 certificado)
    {
        foreach (var extension in certificado.Extensions)
        {
            if (extension.Oid?.Value != "2.5.29.17") continue;
            // The extension may arrive as a generic X509Extension, so it is rebuilt from its raw
            // bytes to read the DNS names.
            var san = extension as X509SubjectAlternativeNameExtension
                ?? new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical);
            foreach (var nombre in san.EnumerateDnsNames())
                yield return nombre;
        }
    }

    /// <summary>
    /// El dominio está entre los nombres DNS del certificado, o lo cubre un comodín de un solo
    /// nivel (*.ejemplo.mx cubre www.ejemplo.mx, no ejemplo.mx ni a.b.ejemplo.mx). Sin nombres
    /// DNS cuenta el nombre común.
    /// </summary>
    public static bool CubreDominio(X509Certificate2 certificado, string dominio)
    {
        var nombres = NombresDns(certificado).ToList();
        // The common name is used only when the certificate lists no DNS names at all.
        if (nombres.Count == 0 && certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: false) is { Length: > 0 } comun)
            nombres.Add(comun);
        return nombres.Any(n => Cubre(n, dominio));
    }

    private static bool Cubre(string nombre, string dominio)
    {
        // Surrounding spaces and trailing dots are dropped, and the comparisons ignore case.
        nombre = nombre.Trim().TrimEnd('.');
        dominio = dominio.Trim().TrimEnd('.');
        if (string.Equals(nombre, dominio, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!nombre.StartsWith("*.", StringComparison.Ordinal))
            return false;
        var sufijo = nombre[1..];
        if (!dominio.EndsWith(sufijo, StringComparison.OrdinalIgnoreCase))
            return false;
        var etiqueta = dominio[..^sufijo.Length];
        return etiqueta.Length > 0 && !etiqueta.Contains('.');
    }

    private static ResultadoValidacionCertificado Validar(X509Certificate2 certificado, string dominio, DateTime ahora)
    {
        // Issuer, expiry and thumbprint are read before the checks, so they are reported even on
        // failure.
        var emisor = certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
        // NotAfter and NotBefore are local times; converting them to UTC puts them on the same
        // basis as ahora, which the service passes as UTC.
        var vence = certificado.NotAfter.ToUniversalTime();
        var huella = certificado.Thumbprint;

        string? error = null;
        // Only the first failing check is reported: private key, then not yet valid, then expired,
        // then domain. At exactly the expiry time the certificate already counts as expired.
        if (!certificado.HasPrivateKey)
            error = "El certificado no trae la llave privada.";
        else if (ahora < certificado.NotBefore.ToUniversalTime())
            error = "El certificado todavía no es válido.";
        else if (ahora >= vence)
            error = "El certificado ya venció.";
        else if (!CubreDominio(certificado, dominio))
            error = $"El certificado no cubre el dominio {dominio}.";

        return new ResultadoValidacionCertificado(error is null, error, Emisor: emisor, VenceUtc: vence, Huella: huella);
    }

    /// <summary>Un certificado en PEM tal cual, o en DER convertido a PEM.</summary>
    private static string APem(byte[] datos)
    {
        var texto = Encoding.UTF8.GetString(datos);
        // Text that contains a PEM certificate marker is returned whole, with no parsing here;
        // anything else is read as DER and exported again as PEM.
        if (texto.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
            return texto;
        using var certificado = X509CertificateLoader.LoadCertificate(datos);
        return certificado.ExportCertificatePem();
    }
}
