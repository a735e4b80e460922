using System.Linq;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.PortalSat;

// Reconstruye, desde disco, la lista de páginas de diagnóstico de un intento. El
// nombre de cada archivo ya declara de qué intento es cada página.
public static class CapturasDiagnostico
{
    public enum Formato { Png, Html }

    /// <summary>
    /// Indice is the 1-based position in the ordered list; Numero is the _p number from the file
    /// name; Parte is empty when the name has none.
    /// </summary>
    public sealed record PaginaCaptura(int Indice, int Numero, string Parte,
        bool TienePng, bool TieneHtml);

    private sealed record Entrada(string Parte, int Numero, string Marca,
        string? RutaPng, string? RutaHtml);

    // "_i<intentoId>_<aaaammdd_hhmmss><_parte>_p<n>.<ext>"
    private static readonly Regex Patron = new(
        @"^.*?_i(?<id>\d+)_(?<marca>\d{8}_\d{6})(?<parte>(?:_[^_]+)*)_p(?<n>\d+)\.(?<ext>png|html)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Páginas en orden de aparición, numeradas desde 1.
    public static IReadOnlyList<PaginaCaptura> Paginas(string carpeta, int intentoId) =>
        Entradas(carpeta, intentoId)
            .Select((e, i) => new PaginaCaptura(i + 1, e.Numero, e.Parte,
                e.RutaPng is not null, e.RutaHtml is not null))
            .ToList();

    // Dos partes pueden compartir intentoId y carpeta con nombres distintos, así que
    // el parte va en la clave: sin él dos páginas con el mismo número se fusionarían.
    // Ordena por marca, luego por número y al final por parte.
    private static List<Entrada> Entradas(string carpeta, int intentoId) =>
        Buscar(carpeta, intentoId)
            .GroupBy(a => (a.Parte, a.Numero))
            .Select(g =>
            {
                // Among files of one format with the same key, the newest marca wins; equal marcas
                // fall back to path order, so the pick is repeatable.
                string? Por(Formato f) => g.Where(a => a.Formato == f)
                    .OrderByDescending(a => a.Marca, StringComparer.Ordinal)
                    .ThenBy(a => a.Ruta, StringComparer.Ordinal)
                    .Select(a => a.Ruta).FirstOrDefault();

                // La marca con la que se indexa: la más reciente del grupo.
                var marca = g.OrderByDescending(a => a.Marca, StringComparer.Ordinal).First().Marca;
                return new Entrada(g.Key.Parte, g.Key.Numero, marca, Por(Formato.Png), Por(Formato.Html));
            })
            .OrderBy(e => e.Marca, StringComparer.Ordinal)
            .ThenBy(e => e.Numero)
            .ThenBy(e => e.Parte, StringComparer.Ordinal)
            .ToList();

    private sealed record ArchivoCaptura(string Ruta, string Marca, string Parte,
        int Numero, Formato Formato);

    private static List<ArchivoCaptura> Buscar(string carpeta, int intentoId)
    {
        var lista = new List<ArchivoCaptura>();
        // A blank, missing or unlistable folder yields no pages instead of an error.
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return lista;

        IEnumerable<string> archivos;
        try { archivos = Directory.EnumerateFiles(carpeta); }
        catch (IOException) { return lista; }
        catch (UnauthorizedAccessException) { return lista; }

        foreach (var ruta in archivos)
        {
            var m = Patron.Match(Path.GetFileName(ruta));
            // Names that don't match, or whose id differs or won't parse, are skipped silently.
            if (!m.Success || !long.TryParse(m.Groups["id"].Value, out var id) || id != intentoId) continue;
            if (!int.TryParse(m.Groups["n"].Value, out var n)) continue;

            // Inner underscores stay: "_ventas_extra" becomes "ventas_extra".
            var parte = m.Groups["parte"].Value.TrimStart('_');
            // The pattern admits only png and html in any case, so anything not png is html.
            var formato = m.Groups["ext"].Value.Equals("png", StringComparison.OrdinalIgnoreCase)
                ? Formato.Png : Formato.Html;
            lista.Add(new ArchivoCaptura(ruta, m.Groups["marca"].Value, parte, n, formato));
        }
        return lista;
    }

    // Índice 1-based para quien lee.
    public static string? Archivo(string carpeta, int intentoId, int indice, Formato formato)
    {
        // The folder is rescanned on every call, so an index is valid only against the files
        // present now.
        var entradas = Entradas(carpeta, intentoId);
        if (indice < 1 || indice > entradas.Count) return null;
        var e = entradas[indice - 1];
        return formato == Formato.Png ? e.RutaPng : e.RutaHtml;
    }

    // "png" y "html" a secas; cualquier otro texto devuelve false.
    public static bool TryFormato(string texto, out Formato formato)
    {
        // Null input reaches default; the out value is Png there but means nothing.
        switch (texto?.ToLowerInvariant())
        {
            case "png":  formato = Formato.Png;  return true;
            case "html": formato = Formato.Html; return true;
            default:     formato = Formato.Png;  return false;
        }
    }
}
