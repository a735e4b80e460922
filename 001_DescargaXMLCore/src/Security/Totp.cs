using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using QRCoder;

namespace DescargaXML.Core.Security;

/// <summary>
/// TOTP según el RFC 6238, hecho a mano sobre HMACSHA1 — que es exactamente lo
/// que exige el RFC 4226.
///
/// Los parámetros (6 dígitos, paso de 30 segundos) son los que asumen las apps
/// authenticator.
/// </summary>
public static class Totp
{
    /// <summary>Secreto de 160 bits: el tamaño con el que trabaja HMACSHA1 sin rellenar ni cortar la llave.</summary>
    public const int LongitudSecreto = 20;
    public const int Digitos = 6;
    public const int SegundosPaso = 30;
    /// <summary>
    /// Ventana de ±1 paso para cubrir el desfase de reloj y el tiempo que toma
    /// capturar el código.
    /// </summary>
    public const int ToleranciaPasos = 1;
    /// <summary>El nombre que verá el usuario en su app: el nombre del sistema (Control Agent), no de la empresa.</summary>
    public const string Emisor = "Control Agent";

    private const string AlfabetoBase32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Secreto aleatorio de 20 bytes, del generador del sistema.</summary>
    public static byte[] GenerarSecreto()
    {
        var secreto = new byte[LongitudSecreto];
        RandomNumberGenerator.Fill(secreto);
        return secreto;
    }

    /// <summary>
    /// Número de paso de un instante: la cuenta de pasos de 30 segundos a partir
    /// de la época Unix. Es el "contador" del TOTP.
    /// </summary>
    public static long Paso(DateTimeOffset instante)
    {
        // For non-negative seconds this floors: 0–29 s is step 0 and 30–59 s is step 1.
        return instante.ToUnixTimeSeconds() / SegundosPaso;
    }

    /// <summary>
    /// Calcula el código de un paso: HMAC-SHA1 del contador de 8 bytes con el
    /// secreto, truncado por la posición que el propio hash indica en su último
    /// byte. Es el truncamiento dinámico del RFC 4226.
    /// </summary>
    public static string Calcular(byte[] secreto, long paso, int digitos = Digitos)
    {
        ArgumentNullException.ThrowIfNull(secreto);
        // The cap is 9 because 10^9 still fits in an int. Ten digits would overflow the modulus.
        if (digitos is < 1 or > 9)
        {
            throw new ArgumentOutOfRangeException(nameof(digitos));
        }

        var contador = new byte[8];
        // The counter must be 8 bytes, big-endian, as RFC 4226 requires; any other byte order
        // yields codes no authenticator app produces.
        BinaryPrimitives.WriteInt64BigEndian(contador, paso);
        var hash = HMACSHA1.HashData(secreto, contador);

        // el desplazamiento sale del propio hash (RFC 4226, §5.3)
        var desplazamiento = hash[^1] & 0x0F;
        // The 0x7F mask drops the sign bit, so the value is non-negative. The offset is at most
        // 15, so reading offset+3 = 18 stays inside the 20-byte SHA-1 hash.
        var truncado =
            ((hash[desplazamiento]     & 0x7F) << 24) |
            ((hash[desplazamiento + 1] & 0xFF) << 16) |
            ((hash[desplazamiento + 2] & 0xFF) <<  8) |
             (hash[desplazamiento + 3] & 0xFF);

        // With 6 digits, 1234567890 % 1,000,000 = 567890. A remainder of 42 is padded to "000042".
        var codigo = truncado % (int)Math.Pow(10, digitos);
        return codigo.ToString("D" + digitos, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Comprueba un código aceptando el paso actual y ±1, y devuelve el paso que
    /// lo validó en <paramref name="paso"/>.
    ///
    /// Solo se acepta un paso mayor que <paramref name="ultimoPaso"/> (el del
    /// último código aceptado), para que el mismo código no funcione dos veces.
    /// Devuelve <c>false</c> y deja <paramref name="paso"/> en 0 si no se acepta.
    /// </summary>
    public static bool Verificar(
        byte[] secreto,
        string codigo,
        DateTimeOffset ahora,
        long? ultimoPaso,
        out long paso)
    {
        ArgumentNullException.ThrowIfNull(secreto);
        paso = 0;

        // formato: exactamente 6 dígitos.
        if (codigo is null || codigo.Length != Digitos || !codigo.All(c => c is >= '0' and <= '9'))
        {
            // Only ASCII '0'–'9' pass, so other Unicode digits are rejected. paso stays 0.
            return false;
        }

        var actual = Paso(ahora);
        // se toma el paso de menor número que coincide y supera al último usado.
        var fijado = false;
        var pasoAceptado = 0L;
        var codigoLimpio = Encoding.ASCII.GetBytes(codigo);
        // Candidates are tried in ascending order: actual−1, actual, actual+1.
        for (var deriva = -ToleranciaPasos; deriva <= ToleranciaPasos; deriva++)
        {
            var candidato = actual + deriva;
            // Steps at or below the last accepted one are skipped. With actual 100 and ultimoPaso
            // 100, only 101 is tried. Replays stay blocked only if the caller stores the returned
            // paso as the new ultimoPaso.
            if (ultimoPaso is { } anterior && candidato <= anterior)
            {
                continue;
            }

            // FixedTimeEquals: la comparación tarda lo mismo sin importar en qué
            // dígito difieran los códigos.
            var codigoPaso = Calcular(secreto, candidato);
            // The loop does not stop on a match, so every remaining candidate is always computed.
            // The !fijado check keeps the lowest matching step.
            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(codigoPaso), codigoLimpio)
                && !fijado)
            {
                fijado = true;
                pasoAceptado = candidato;
            }
        }

        if (!fijado)
        {
            return false;
        }

        paso = pasoAceptado;
        return true;
    }

    /// <summary>
    /// El secreto en base32 sin relleno.
    /// </summary>
    public static string Base32(byte[] datos)
    {
        ArgumentNullException.ThrowIfNull(datos);

        // Capacity is ceil(bits/5). For example, 20 bytes give 160 bits, which is exactly 32
        // characters.
        var builder = new StringBuilder((datos.Length * 8 + 4) / 5);
        var acumulador = 0;
        var bits = 0;
        foreach (var b in datos)
        {
            // Old bits shift off the top of the int. At most the low 12 bits are ever read, so the
            // unchecked overflow does not affect the output.
            acumulador = (acumulador << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                builder.Append(AlfabetoBase32[(acumulador >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }
        if (bits > 0)
        {
            // Leftover bits are zero-filled on the right. For example, one byte gives one
            // character plus 3 bits padded into a second character.
            builder.Append(AlfabetoBase32[(acumulador << (5 - bits)) & 0x1F]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Link <c>otpauth://</c> que reconocen las apps authenticator: emisor,
    /// nombre de la cuenta, secreto y emisor como parámetro.
    /// </summary>
    public static string UriAprovisionamiento(string cuenta, byte[] secreto)
    {
        // The base32 secret uses only A–Z and 2–7, so it needs no escaping. The issuer appears
        // both in the label and as a parameter.
        return $"otpauth://totp/{Uri.EscapeDataString(Emisor)}:{Uri.EscapeDataString(cuenta)}" +
               $"?secret={Base32(secreto)}&issuer={Uri.EscapeDataString(Emisor)}";
    }

    /// <summary>
    /// El mismo link como imagen PNG en un data URI, para escanearlo con el
    /// celular desde la página.
    /// </summary>
    public static string QrDataUri(string contenido)
    {
        using var generador = new QRCodeGenerator();
        // Uses error-correction level M. GetGraphic(6) draws 6 pixels per module.
        using var datos = generador.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.M);
        // PNG en data URI: no depende de ningún archivo estático propio.
        byte[] bytesPng = new PngByteQRCode(datos).GetGraphic(6);
        return "data:image/png;base64," + Convert.ToBase64String(bytesPng);
    }
}
