using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DescargaXML.Core.Cfdi
{
    /// <summary>
    /// Extrae del certificado embebido de un CFDI el número de serie del certificado
    /// y su fecha de vigencia (NotAfter) en hora universal.
    /// </summary>
    public static class LectorCertificadoCfdi
    {
        /// <summary>
        /// Caché con tope: al alcanzar este número de entradas se vacía.
        /// </summary>
        public const int MaxCache = 64;

        public const int MaxNumero = 20;

        private static readonly ConcurrentDictionary<string, (string Serie, DateTime VigenciaUtc)> Cache =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Devuelve (número de certificado, fecha de vigencia UTC). Ambos son nulos si no
        /// se pueden determinar.
        ///
        /// El NoCertificado del comprobante, si es válido, manda sobre el serial del
        /// certificado embebido.
        /// </summary>
        public static (string? NumeroCertificado, DateTime? VigenciaUtc) Leer(string? noCertificado, string? certificadoBase64)
        {
            // Null or blank certificate text yields (null, null) even when noCertificado is valid,
            // since there is no expiry date to return.
            if (string.IsNullOrWhiteSpace(certificadoBase64))
            {
                return (null, null);
            }

            try
            {
                // Trimming keeps the cache key the same for text that differs only in surrounding
                // whitespace.
                var decodificado = Decodificar(certificadoBase64.Trim());
                if (decodificado is null)
                {
                    return (null, null);
                }

                // A usable noCertificado (non-empty, at most 20 chars) wins over the embedded
                // serial.
                var numero = !string.IsNullOrEmpty(noCertificado) && noCertificado.Length <= MaxNumero
                    ? noCertificado
                    : decodificado.Value.Serie;
                // A serial longer than MaxNumero discards the whole result, including a valid
                // expiry date. A 20-byte non-digit serial becomes 40 hex chars and fails here.
                if (string.IsNullOrEmpty(numero) || numero.Length > MaxNumero)
                {
                    return (null, null);
                }

                return (numero, decodificado.Value.VigenciaUtc);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
            {
                return (null, null);
            }
        }

        private static (string Serie, DateTime VigenciaUtc)? Decodificar(string base64)
        {
            // The cache is keyed by the exact base64 text with ordinal comparison, so repeated
            // certificates skip parsing.
            if (Cache.TryGetValue(base64, out var en_cache))
            {
                return en_cache;
            }

            try
            {
                using var certificado = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));
                var serie = SerieDe(certificado);
                var valor = (Serie: serie, VigenciaUtc: certificado.NotAfter.ToUniversalTime());

                // The cache is emptied whole rather than evicting one entry, which bounds it at
                // MaxCache entries.
                if (Cache.Count >= MaxCache)
                {
                    Cache.Clear();
                }

                Cache[base64] = valor;
                return valor;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// El serial se expresa en ASCII si todos sus bytes son dígitos; si no, en
        /// hexadecimal mayúsculas.
        /// </summary>
        private static string SerieDe(X509Certificate2 cert)
        {
            var bytes = cert.GetSerialNumber();
            if (bytes.Length == 0)
            {
                return null;
            }

            // GetSerialNumber returns little-endian bytes; reversing gives the displayed
            // big-endian order.
            Array.Reverse(bytes);
            // For example, bytes 0x33 0x30 read as "30", while 0x01 0xAB becomes "01AB".
            if (bytes.All(b => b >= (byte)'0' && b <= (byte)'9'))
            {
                return Encoding.ASCII.GetString(bytes);
            }

            return Convert.ToHexString(bytes);
        }
    }
}
