using System.Globalization;
using System.Text;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Armado del TXT de importación de CONTPAQi: renglones de campos de ancho fijo,
/// codificados en Windows-1252 y terminados en CRLF.
/// </summary>
internal static class FormatoTxtContpaqi
{
    /// <param name="lineas">Renglones ya armados, en el orden del archivo.</param>
    public static byte[] Bytes(IEnumerable<string> lineas)
    {
        // Se registra el proveedor de páginas de código antes de resolver cp1252.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var sb = new StringBuilder();

        foreach (var linea in lineas)
        {
            // CRLF follows every line, including the last, so a non-empty file always ends in
            // CRLF. No lines give an empty array.
            _ = sb.Append(linea).Append("\r\n");
        }

        // GetEncoding(1252) is used with its default fallback, so characters outside cp1252 are
        // replaced rather than raising an error.
        return Encoding.GetEncoding(1252).GetBytes(sb.ToString());
    }

    /// <summary>Los dos caracteres de tipo de registro seguidos del separador y los campos
    /// (cada uno ya ancho fijo con su propio separador).</summary>
    public static string Renglon(string tipo, params string[] campos)
        => tipo.PadRight(2) + " " + string.Concat(campos);

    /// <summary>Un campo de texto de ancho fijo alineado a la izquierda, seguido de su
    /// separador salvo que se pida omitirlo.</summary>
    public static string Texto(string valor, int ancho, bool separador = true)
        => TextoContpaqi.Preparar(valor, ancho).PadRight(ancho) + (separador ? " " : string.Empty);

    /// <summary>Un campo numérico o de fecha alineado a la derecha, más su separador.</summary>
    public static string Derecha(string valor, int ancho)
        => TextoContpaqi.Preparar(valor, ancho).PadLeft(ancho) + " ";

    public static string Derecha(int valor, int ancho)
        => Derecha(valor.ToString(CultureInfo.InvariantCulture), ancho);

    /// <summary>Las banderas del formato: '1' para cierto, '0' para falso.</summary>
    public static string Bandera(bool valor) => valor ? "1" : "0";

    /// <summary>
    /// Unlike Derecha, this adds no padding and no separator. yyyyMMdd is 8 characters for
    /// four-digit years, and the invariant culture avoids non-Gregorian calendars.
    /// </summary>
    public static string Fecha(DateTime fecha) => fecha.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
}
