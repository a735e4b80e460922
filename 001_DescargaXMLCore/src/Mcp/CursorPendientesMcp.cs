/*
 * Encodes and decodes the pending-list pagination cursor. Escribir joins the version, position and
 * filter fingerprint with dots and turns the result into unpadded base64url. Leer reverses those
 * steps and returns the position only when the version and fingerprint match.
 */
using System.Globalization;
using System.Text;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Cursor opaco "pend1.{posición}.{huella}" de la lista de pendientes, en base64url sin relleno.
/// </summary>
internal static class CursorPendientesMcp
{
    private const string Version = "pend1";

    public static string Escribir(int posicion, string huella)
        => Codificar(string.Join('.', Version, posicion.ToString(CultureInfo.InvariantCulture), huella));

    /// <summary>Lanza <see cref="CursorMcpInvalidoException"/> si el cursor no es válido o
    /// corresponde a otro filtro.</summary>
    public static int Leer(string cursor, string huella)
    {
        try
        {
            var partes = Encoding.UTF8.GetString(Decodificar(cursor)).Split('.');
            // A cursor written under another filter has another fingerprint and is rejected here.
            if (partes.Length != 3 || partes[0] != Version || partes[2] != huella)
                throw new CursorMcpInvalidoException();
            var posicion = int.Parse(partes[1], CultureInfo.InvariantCulture);
            if (posicion < 0) throw new CursorMcpInvalidoException();
            return posicion;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            // Bad base64, a non-numeric position and a position outside the int range all surface
            // as the same invalid-cursor exception.
            throw new CursorMcpInvalidoException();
        }
    }

    private static string Codificar(string texto)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(texto))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decodificar(string cursor)
    {
        var base64 = cursor.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that Codificar strips. For example, a length of 10 gets 2
        // characters, and a multiple of 4 gets none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
