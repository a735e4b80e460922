namespace DescargaXML.Core.PortalSat;

using System.Text;

/// <summary>
/// Las descargas del SAT no siempre devuelven el PDF plano: pueden traer
/// encabezados antes del <c>%PDF</c>. Desde ahí en adelante es el PDF.
/// </summary>
public static class ValidadorPdf
{
    private static readonly byte[] Firma = Encoding.ASCII.GetBytes("%PDF");
    private const int Busqueda = 1024;

    /// <summary>
    /// Devuelve el PDF a partir de su cabecera o null si no la hay en los
    /// primeros bytes, sin tocar el resto.
    /// </summary>
    public static byte[]? Normalizar(byte[]? bytes)
    {
        if (bytes is null || bytes.Length < Firma.Length)
            return null;

        // Only the first 1024 bytes are searched, so a header that appears later yields null.
        var tope = Math.Min(bytes.Length, Busqueda);
        var inicio = bytes.AsSpan(0, tope).IndexOf(Firma);

        // Returns a new array from the header on, dropping the bytes before it.
        return inicio >= 0 ? bytes[inicio..] : null;
    }
}
