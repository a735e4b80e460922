using System.Net;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>
/// Lee la tabla de RESULTADOS del portal de Contabilidad electrónica. La tabla
/// trae celdas vacías y valores con etiquetas internas (p.ej. <c>&lt;br&gt;</c>);
/// por eso las celdas se casan con los ENCABEZADOS y no por posición.
/// </summary>
public static class LectorTablaContabilidad
{
    /// <summary>
    /// The lazy match with Singleline stops each row or cell at its own closing tag and lets it
    /// span lines.
    /// </summary>
    private static readonly Regex Tr = new("<tr\\b[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Th = new("<th\\b[^>]*>(.*?)</th>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Td = new("<td\\b[^>]*>(.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Etiquetas = new("<[^>]+>", RegexOptions.Singleline);
    /// <summary>
    /// A folio is 8 to 30 digits only. Totals text and blank cells fail this check.
    /// </summary>
    private static readonly Regex Folio = new("^[0-9]{8,30}$");
    private static readonly Regex Total = new(@"Total\s+de\s+Registros\s*:\s*([0-9]+)", RegexOptions.IgnoreCase);

    public static IReadOnlyList<FilaContabilidad> Leer(string html)
    {
        var filas = new List<FilaContabilidad>();
        if (string.IsNullOrEmpty(html))
        {
            return filas;
        }

        // Stays null until a row has both "folio" and "periodo" headers. Data rows before that are
        // ignored.
        List<string> encabezados = null;
        var vistos = new HashSet<string>();
        foreach (Match tr in Tr.Matches(html))
        {
            var interior = tr.Groups[1].Value;
            if (encabezados == null)
            {
                // La primera fila con los encabezados esperados los fija; una
                // fila anterior de paginado u otra tabla no los tirará.
                var enc = Th.Matches(interior)
                    .Cast<Match>()
                    .Select(m => Normalizar(Texto(m.Groups[1].Value)))
                    .ToList();
                if (enc.Contains("folio") && enc.Contains("periodo"))
                {
                    encabezados = enc;
                }

                // The header row itself never produces a data row.
                continue;
            }

            var celdas = Td.Matches(interior).Cast<Match>().Select(m => Texto(m.Groups[1].Value)).ToList();
            if (celdas.Count == 0)
            {
                continue; // fila sin celdas: ni siquiera intentamos acceder
            }

            // A missing header or a short row yields "", so optional columns come out empty
            // instead of throwing.
            string Celda(string nombre)
            {
                var i = encabezados.IndexOf(nombre);
                return i < 0 || i >= celdas.Count ? "" : celdas[i];
            }

            var folio = Celda("folio");
            if (!Folio.IsMatch(folio))
            {
                continue; // "Total de Registros : 239", filas vacías, etc.
            }

            // Rows with an invalid period, or with a reception date not exactly "dd/MM/yyyy
            // HH:mm:ss", are dropped.
            var periodo = EvaluadorContabilidadElectronica.PeriodoDesdeTexto(Celda("periodo"));
            if (periodo == null
                || !DateTime.TryParseExact(
                    Celda("fecha de recepcion"),
                    "dd/MM/yyyy HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var recepcion))
            {
                continue;
            }

            // Deduplication runs after validation, so an invalid first occurrence does not hide a
            // valid later one.
            if (!vistos.Add(folio))
            {
                continue; // folio repetido: se conserva solo la primera fila
            }

            var (estatus, estatusCrudo) = EvaluadorContabilidadElectronica.EstatusDesdeTexto(Celda("estatus"));
            // Reason and raw status are cut to 60 characters and the file name to 120, without any
            // marker.
            filas.Add(new FilaContabilidad(
                folio,
                periodo.Value.Ejercicio,
                periodo.Value.Periodo,
                Cortar(Celda("motivo"), 60),
                EvaluadorContabilidadElectronica.TipoDesdeTexto(Celda("tipo de archivo")),
                EvaluadorContabilidadElectronica.TipoEnvioDesdeTexto(Celda("tipo de envio")),
                Cortar(Celda("nombre archivo"), 120),
                recepcion,
                estatus,
                estatusCrudo == null ? null : Cortar(estatusCrudo, 60)));
        }

        return filas;
    }

    /// <summary>
    /// "Total de Registros :" del pie de la tabla; null si no se localiza.
    /// </summary>
    public static int? TotalRegistros(string html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return null;
        }

        // Tags become spaces rather than being removed, so a label and number split across
        // elements still match through \s+.
        var m = Total.Match(WebUtility.HtmlDecode(Etiquetas.Replace(html, " ")));
        return m.Success && int.TryParse(
            m.Groups[1].Value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var n) ? n : null;
    }

    internal static string Cortar(string texto, int max) =>
        texto.Length <= max ? texto : texto[..max];

    /// <summary>
    /// Turns tags into spaces, decodes entities, removes soft hyphens and collapses whitespace runs to single
    /// spaces.
    /// </summary>
    private static string Texto(string fragmento) =>
        Regex.Replace(
                WebUtility.HtmlDecode(Etiquetas.Replace(fragmento, " ")).Replace("\u00AD", ""),
                @"\s+",
                " ")
            .Trim();

    /// <summary>
    /// Lowercases and strips accents, so the header "Fecha de Recepción" matches the key "fecha de
    /// recepcion".
    /// </summary>
    private static string Normalizar(string s)
    {
        var descompuesto = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString().Trim();
    }
}
