using DescargaXML.Core.Declaraciones;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.CargaManual;

/// <summary>
/// Texto de un PDF, leído por su capa de texto.
/// Compartido por las declaraciones y por la carga manual de acuses y actos.
/// </summary>
public static class TextoPdf
{
    /// <summary>
    /// Todo el texto en un solo renglón, espacios normalizados. Usa el extractor de
    /// palabras de las declaraciones. Ante un PDF dañado no lanza: devuelve texto vacío.
    /// </summary>
    public static string Plano(byte[] pdf)
    {
        try
        {
            // Collapses every whitespace run, line breaks included, to one space, so "3
            // de\nenero" becomes "3 de enero".
            return Regex.Replace(
                string.Join(" ", ExtractorPalabrasPdf.Extraer(pdf).Select(p => p.Texto)), "\\s+", " ").Trim();
        }
        catch
        {
            // Any failure in extraction ends here, so a damaged PDF and one without a text layer
            // both give an empty string.
            return "";
        }
    }

    /// <summary>Índice 1-12 de un mes en español, tildes y mayúsculas incluidas.</summary>
    public static int? Mes(string nombre)
    {
        var i = Array.IndexOf(Meses, Plano(nombre.Trim(), quitarAcentos: true));
        return i < 0 ? null : i + 1;
    }

    /// <summary>
    /// Fecha de un preámbulo de acuse: "3 de enero de 2023". null si el mes no existe o la
    /// fecha no es real.
    /// </summary>
    public static DateTime? FechaEnLetras(int dia, string mes, int anio)
    {
        var m = Mes(mes);
        // The year range is checked before DaysInMonth, which throws for years outside 1-9999. For
        // example, 29 febrero 2023 yields null.
        return m is { } && anio is >= 2000 and <= 2100 && dia >= 1 && dia <= DateTime.DaysInMonth(anio, m.Value)
            ? new DateTime(anio, m.Value, dia) : null;
    }

    /// <summary>
    /// Texto plano de un nombre cualquiera, todo en minúsculas; con quitarAcentos se retiran
    /// las marcas diacríticas (tildes, diéresis, la tilde de la ñ). Para comparar.
    /// </summary>
    public static string Plano(string texto, bool quitarAcentos)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            var d = c.ToString().Normalize(NormalizationForm.FormD);
            // FormD splits "ñ" into "n" plus a combining tilde, and only the base letter d[0] is
            // kept.
            sb.Append(quitarAcentos && CharUnicodeInfo.GetUnicodeCategory(d[0]) != UnicodeCategory.NonSpacingMark
                ? d[0] : c);
        }
        return sb.ToString().ToLowerInvariant();
    }

    private static readonly string[] Meses =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre",
    ];
}
