/*
 * Chooses a certificate for TS Plus from a set of files. Elegir walks the files in name order and
 * sends each one by type to an evaluator. The evaluator returns an Evaluacion: a candidate or
 * null, one report line, and a flag for "is PKCS#12 but won't open". A .pfx is tried without a
 * password and then with the TS Plus password. A .key+.crt pair is validated and converted into a
 * PFX protected by a random password. The winner is the valid candidate with the latest expiry,
 * and the result also carries every report line.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Certificados;
using DescargaXML.Certificados.Infraestructura;
using DescargaXML.Core.Certificados;

namespace DescargaXML.Certificados.Logica;

// El certificado para TS Plus: un .pfx suelto o un par .key+.crt.
// Entre los que abren (sin contraseña o con la de TS Plus) y son válidos para el dominio se toma
// el que más tarda en vencer.
public static class SeleccionTsPlus
{
    // La contraseña del certificado de TS Plus.
    public const string ContrasenaTsPlus = "secret";

    public static ResultadoTsPlus Elegir(IEnumerable<ArchivoTsPlus> archivos, string dominio, DateTime ahoraUtc)
    {
        List<CertificadoTsPlus> candidatos = [];
        List<string> lineas = [];
        string? noAbre = null;
        // Sorting by name makes both the report order and the first file that won't open
        // predictable.
        foreach (ArchivoTsPlus archivo in archivos.OrderBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                Evaluacion evaluacion = archivo switch
                {
                    PkcsTsPlus p => EvaluarPkcs(p, dominio, ahoraUtc),
                    ParPemTsPlus par => EvaluarPar(par, dominio, ahoraUtc),
                    ArchivoNoUsableTsPlus no => new Evaluacion(null, $"{no.Nombre}: no se usa: {no.Motivo}.", false),
                    _ => throw new InvalidOperationException("Tipo de archivo de TS Plus no reconocido.")
                };
                CertificadoTsPlus? candidato = evaluacion.Candidato;
                if (candidato is not null)
                    candidatos.Add(candidato);
                if (evaluacion.NoAbre && noAbre is null)
                    noAbre = archivo.Nombre;
                lineas.Add(evaluacion.Linea);
            }
            catch (Exception ex)
            {
                lineas.Add($"{archivo.Nombre}: descartado: error al abrirlo ({ex.GetType().Name}).");
            }
        }

        // Ties on expiry go to the file name, compared ordinally ignoring case. For example,
        // "a.pfx" beats "B.pfx" when both expire at the same moment.
        CertificadoTsPlus? elegido = candidatos
            .OrderByDescending(c => c.VenceUtc)
            .ThenBy(c => c.Archivo, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // The file that won't open is reported only when no candidate was chosen.
        return new ResultadoTsPlus(elegido, elegido is null ? noAbre : null, lineas);
    }

    /// <summary>
    /// Each attempt returns null when the file does not open. If both fail, a file whose PKCS#12
    /// structure still decodes is flagged NoAbre, meaning wrong password, and any other file is
    /// reported as damaged.
    /// </summary>
    private static Evaluacion EvaluarPkcs(PkcsTsPlus p, string dominio, DateTime ahora)
    {
        // Se prueba primero sin contraseña y, si no abre, con la de TS Plus.
        return PkcsCon(p, null, dominio, ahora, "sin contraseña")
            ?? PkcsCon(p, ContrasenaTsPlus, dominio, ahora, "contraseña de TS Plus")
            ?? (EsPkcs12(p.Datos)
                ? new Evaluacion(null, $"{p.Nombre}: no abre sin contraseña ni con la de TS Plus ({ContrasenaTsPlus}); TS Plus tendría que generarlo de nuevo.", NoAbre: true)
                : new Evaluacion(null, $"{p.Nombre}: descartado: no es un PKCS#12 válido (archivo dañado).", false));
    }

    // null: el archivo no abre con esa contraseña.
    private static Evaluacion? PkcsCon(PkcsTsPlus p, string? contrasena, string dominio, DateTime ahora, string apertura)
    {
        using X509Certificate2? abierto = AbrirPkcs(p.Datos, contrasena);
        if (abierto is null)
            return null;
        ResultadoValidacionCertificado r = ValidadorCertificado.ValidarPfx(p.Datos, contrasena, dominio, ahora);
        return new Evaluacion(
            r.Valido ? new CertificadoTsPlus(p.Nombre, p.Datos, contrasena!, r.Huella!, r.Emisor!, r.VenceUtc!.Value) : null,
            Linea(p.Nombre, apertura, r, NombresDe(abierto)),
            false);
    }

    // Contraseña incorrecta o PFX dañado: null.
    private static X509Certificate2? AbrirPkcs(byte[] datos, string? contrasena)
    {
        try
        {
            // EphemeralKeySet keeps the private key in memory instead of persisting it to the key
            // store.
            return ValidadorCertificado.AbrirCertificado(datos, contrasena, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    // Un PKCS#12 que no abre pero cuya estructura se decodifica se informa aparte del archivo dañado.
    private static bool EsPkcs12(byte[] datos)
    {
        try
        {
            // Decoding reads the PKCS#12 structure without a password, so success means the file
            // is well formed.
            Pkcs12Info.Decode(datos, out _);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static Evaluacion EvaluarPar(ParPemTsPlus par, string dominio, DateTime ahora)
    {
        string certPem = Encoding.UTF8.GetString(par.Certificado);
        string llavePem = Encoding.UTF8.GetString(par.Llave);
        // The lazy match with Singleline takes the first certificate block as the leaf. Any
        // non-blank text after it is passed on as intermediates.
        Match bloque = BloqueCertificado.Match(certPem);
        if (!bloque.Success)
        {
            return new Evaluacion(
                null,
                $"{par.Nombre} (par PEM): descartado: el .crt no trae un certificado PEM (-----BEGIN CERTIFICATE-----).",
                false);
        }

        // A newline is appended after the END line because the match stops right at it.
        string leaf = bloque.Value + "\n";
        string resto = certPem[(bloque.Index + bloque.Length)..];
        string? intermedios = string.IsNullOrWhiteSpace(resto) ? null : resto;
        ResultadoValidacionCertificado r = ValidadorCertificado.ValidarPem(leaf, llavePem, intermedios, dominio, ahora);
        string nombres = NombresDePem(leaf);
        if (!r.Valido)
            return new Evaluacion(null, Linea(par.Nombre, "par PEM", r, nombres), false);

        // The generated PFX gets a fresh 32-hex-digit password, which travels with the candidate
        // in Contrasena.
        string contrasena = Guid.NewGuid().ToString("N");
        byte[] datos = CertificadoManual.ConvertirPemAPfx(leaf, llavePem, intermedios, contrasena);
        return new Evaluacion(
            new CertificadoTsPlus(par.Nombre, datos, contrasena, r.Huella!, r.Emisor!, r.VenceUtc!.Value),
            Linea(par.Nombre, "par PEM", r, nombres),
            false);
    }

    /// <summary>
    /// Produces text like "x.pfx (par PEM): dominios a.example, b.example; vence dd/MM/yyyy;
    /// válido". The expiry part is left out when VenceUtc is null.
    /// </summary>
    private static string Linea(string nombre, string origen, ResultadoValidacionCertificado r, string nombres)
        => $"{nombre} ({origen}): dominios {nombres}{(r.VenceUtc is { } vence ? $"; vence {vence:dd/MM/yyyy}" : "")}; "
            + (r.Valido ? "válido" : $"descartado: {r.Error}");

    /// <summary>
    /// Uses the validator's DNS names and falls back to the subject's simple name. If neither
    /// exists, it returns "ninguno".
    /// </summary>
    private static string NombresDe(X509Certificate2 cert)
    {
        List<string> nombres = [.. ValidadorCertificado.NombresDns(cert)];
        if (nombres.Count == 0)
        {
            string? simple = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (!string.IsNullOrEmpty(simple))
                nombres.Add(simple);
        }
        return nombres.Count == 0 ? "ninguno" : string.Join(", ", nombres);
    }

    /// <summary>
    /// If the leaf does not parse, "desconocidos" is used so the report line can still be built.
    /// </summary>
    private static string NombresDePem(string certificadoPem)
    {
        try
        {
            using X509Certificate2 cert = X509Certificate2.CreateFromPem(certificadoPem);
            return NombresDe(cert);
        }
        catch (CryptographicException)
        {
            return "desconocidos";
        }
    }

    private static readonly Regex BloqueCertificado = new(
        @"-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Candidato is null when the file is discarded. NoAbre is true only for a well-formed PKCS#12
    /// that neither password opens.
    /// </summary>
    private sealed record Evaluacion(CertificadoTsPlus? Candidato, string Linea, bool NoAbre);
}

public sealed record CertificadoTsPlus(string Archivo, byte[] Datos, string Contrasena, string Huella, string Emisor, DateTime VenceUtc);

/// <summary>
/// Detalle holds one line per input file in name order. ArchivoNoAbre is non-null only when Elegido
/// is null.
/// </summary>
public sealed record ResultadoTsPlus(CertificadoTsPlus? Elegido, string? ArchivoNoAbre, IReadOnlyList<string> Detalle);
