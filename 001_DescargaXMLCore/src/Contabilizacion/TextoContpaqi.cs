using System.Text;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Prepara textos para el archivo de pólizas en code page 1252: lo que no cabe en él se
/// cambia por «?» y el resultado se recorta al largo pedido.
/// </summary>
public static class TextoContpaqi
{
    /// <summary>
    /// Code page 1252 que lanza excepción en lugar de sustituir lo que no puede representar.
    /// </summary>
    private static readonly Encoding Cp1252 = Registrar();

    /// <summary>
    /// Cambia los caracteres de control por un espacio y los que no caben en el code page
    /// 1252 por «?»; luego recorta al largo y quita los espacios de las orillas.
    /// </summary>
    public static string Preparar(string? texto, int largo)
    {
        var acumulado = new StringBuilder();
        // Works by rune, so a character outside the BMP becomes one "?" rather than two.
        foreach (Rune rune in (texto ?? string.Empty).Trim().EnumerateRunes())
        {
            if (Rune.IsControl(rune))
                acumulado.Append(' ');
            else
                acumulado.Append(Representable(rune) ? rune.ToString() : "?");
        }
        // Se recorta después de sustituir.
        string result = acumulado.ToString();
        // Every char left is either in code page 1252 or "?", so cutting by Length never splits a
        // surrogate pair. "Café ☕" with largo 5 gives "Café ?", then "Café ", then "Café".
        if (result.Length > largo)
            result = result[..largo];
        return result.Trim();
    }

    private static bool Representable(Rune rune)
    {
        try
        {
            Cp1252.GetBytes(rune.ToString());
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static Encoding Registrar()
    {
        // Code page 1252 is not built into .NET; without this provider GetEncoding(1252) throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Sin sustitutos: lo que no cabe lanza excepción.
        return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }
}
