/*
 * Builds and reads paging cursor tokens: a version tag, a date's ticks, an id and a fingerprint
 * are joined by dots and encoded as URL-safe base64 without padding. Leer reverses Escribir and
 * rejects tokens with another version or fingerprint, a non-positive id, or unreadable content.
 */
using System;
using System.Globalization;
using System.Text;

namespace DescargaXML.Core.Mcp;

/// <summary>Token opaco del cursor del listado paginado.</summary>
internal static class CursorCfdiMcp
{
    private const string Version = "cfdi1";

    public static string Escribir(DateTime fechaFlujo, int id, string huella)
        => Codificar(string.Join('.', Version, fechaFlujo.Ticks.ToString(CultureInfo.InvariantCulture),
            id.ToString(CultureInfo.InvariantCulture), huella));

    /// <summary>Lanza <see cref="CursorMcpInvalidoException"/> si el token se
    /// manipuló, corresponde a otra pregunta o no puede leerse.</summary>
    public static (DateTime FechaFlujo, int Id) Leer(string cursor, string huella)
    {
        try
        {
            var partes = Encoding.UTF8.GetString(Decodificar(cursor)).Split('.');
            if (partes.Length != 4 || partes[0] != Version || partes[3] != huella)
                throw new CursorMcpInvalidoException();

            // Ticks outside the DateTime range throw ArgumentOutOfRangeException, which the catch
            // below turns into the invalid-cursor exception.
            var fecha = new DateTime(long.Parse(partes[1], CultureInfo.InvariantCulture));
            var id = int.Parse(partes[2], CultureInfo.InvariantCulture);
            if (id <= 0) throw new CursorMcpInvalidoException();
            return (fecha, id);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            throw new CursorMcpInvalidoException();
        }
    }

    /// <summary>
    /// Dropping '=' and mapping '+' and '/' to '-' and '_' keeps the token usable in URLs.
    /// </summary>
    private static string Codificar(string texto)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(texto))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decodificar(string cursor)
    {
        var base64 = cursor.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: a 22-character cursor gets (4 - 2) % 4 = 2 '=' signs; a
        // 24-character cursor gets none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
