using System.Text.RegularExpressions;

namespace DescargaXML.Core.PortalSat;

/// <summary>Campos de la "Cadena Original" del acuse PDF ante IMSS (tras <c>||</c>). Los campos ausentes son
/// <c>null</c>. <c>Fecha</c> se parsea de "DD de MES de AAAA, HH:MM:SS"; si no se reconoce queda <c>null</c> y se
/// conserva el texto original.</summary>
public sealed record CadenaOriginalImss(string? Folio, string? Rfc, string? Opinion, string? FechaTexto, DateTime? Fecha);

/// <summary>Lee la cadena original del acuse PDF ante IMSS: pares clave:valor separados por <c>|</c> a partir
/// del primer <c>||</c> del texto extraído.</summary>
public static class LectorCadenaOriginalImss
{
    private static readonly string[] Meses =
        ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];
    /// <summary>
    /// Both "de" before the year and the comma after it are optional. The month name is captured as
    /// text and only checked against Meses later.
    /// </summary>
    private static readonly Regex FechaRx = new(@"^(\d{1,2}) de ([a-záéíóú]+)(?: de)? (\d{4}),? (\d{1,2}):(\d{2}):(\d{2})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly CadenaOriginalImss Vacia = new(null, null, null, null, null);

    public static CadenaOriginalImss Leer(string? textoPdf)
    {
        // Input without "||" has no chain, so the shared empty record comes back with every field
        // null.
        if (string.IsNullOrWhiteSpace(textoPdf) || !textoPdf.Contains("||", StringComparison.Ordinal)) return Vacia;

        // Se normalizan los espacios y se retira la cabecera para que los campos queden contiguos.
        string plano = Regex.Replace(textoPdf, @"\s+", " ");
        // This runs after whitespace is collapsed, so a header split across lines still matches as
        // one space.
        plano = Regex.Replace(plano, @"Cadena Original:\s*", "", RegexOptions.IgnoreCase);
        // The header text contains no "||", so the marker found above still exists and IndexOf is
        // never -1. Anything before the first "||" is dropped.
        string tramo = plano[plano.IndexOf("||", StringComparison.Ordinal)..];
        if (!Regex.IsMatch(tramo, @"\|(Folio|Opinion):", RegexOptions.IgnoreCase)) return Vacia; // con la posición no basta: debe traer campos reconocibles

        string? fechaTexto = Campo(tramo, "Fecha");
        return new CadenaOriginalImss(Campo(tramo, "Folio"), Campo(tramo, "RFC"), Campo(tramo, "Opinion"), fechaTexto, ParsearFecha(fechaTexto));
    }

    private static string? Campo(string cadena, string nombre)
    {
        // The name is inserted unescaped, so it must be a plain literal. The first match wins, and
        // a value ends at the next "|".
        Match m = Regex.Match(cadena, @"\|" + nombre + @":([^|]*)", RegexOptions.IgnoreCase);
        // A missing field and a blank value both become null.
        string valor = m.Success ? m.Groups[1].Value.Trim() : "";
        return valor.Length == 0 ? null : valor;
    }

    private static DateTime? ParsearFecha(string? texto)
    {
        if (texto is null) return null;
        Match m = FechaRx.Match(texto);
        if (!m.Success) return null;
        // Lower-casing is needed because the regex ignores case but Meses is lower-case. "marzo"
        // gives 2 + 1 = 3. An unknown name gives -1 + 1 = 0.
        int mes = Array.IndexOf(Meses, m.Groups[2].Value.ToLowerInvariant()) + 1;
        if (mes == 0) return null;
        // The pattern checks digits but not ranges, so day 31 of a 30-day month or hour 25 throws
        // here and yields null.
        try
        {
            return new DateTime(int.Parse(m.Groups[3].Value), mes, int.Parse(m.Groups[1].Value),
                                              int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
