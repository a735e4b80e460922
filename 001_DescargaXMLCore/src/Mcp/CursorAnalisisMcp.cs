using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Cursor opaco de paginación de las herramientas de análisis. Ligado a la
/// empresa, la base, el filtro y la posición: no autoriza nada y no sirve para
/// otro filtro ni otra empresa.
/// </summary>
internal static class CursorAnalisisMcp
{
    /// <summary>
    /// Changing this prefix invalidates every cursor already issued.
    /// </summary>
    private const string Version = "an1";

    /// <summary>Codifica la posición de la página siguiente.</summary>
    public static string Escribir(int posicion, string huella)
    {
        var partes = new[] { Version, posicion.ToString(CultureInfo.InvariantCulture), huella };
        return Codificar(string.Join('.', partes));
    }

    /// <summary>Lee la posición. Lanza <see cref="CursorMcpInvalidoException"/> si
    /// el cursor no es válido, está manipulado o corresponde a otro filtro.</summary>
    public static int Leer(string cursor, string huella)
    {
        try
        {
            string[] partes = Encoding.UTF8.GetString(Decodificar(cursor)).Split('.');
            if (partes.Length != 3 || partes[0] != Version || partes[2] != huella)
                throw new CursorMcpInvalidoException();

            int posicion = int.Parse(partes[1], CultureInfo.InvariantCulture);
            // int.Parse accepts a leading minus sign, so negative positions are rejected here.
            if (posicion < 0) throw new CursorMcpInvalidoException();
            return posicion;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
        {
            // Decoding, splitting and parsing failures all surface as the one invalid-cursor
            // exception.
            throw new CursorMcpInvalidoException();
        }
    }

    /// <summary>
    /// This produces URL-safe Base64 without '=' padding.
    /// </summary>
    private static string Codificar(string texto) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(texto))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decodificar(string cursor)
    {
        string b64 = cursor.Replace('-', '+').Replace('_', '/');
        // This restores padding to a multiple of 4: a length of 6 gets two '=', and a length of 8
        // gets none.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        return Convert.FromBase64String(b64);
    }
}
