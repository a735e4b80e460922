using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Detecta en el buzón tributario las solicitudes de CANCELACIÓN de factura: los
/// comunicados "Recibiste una solicitud de cancelación de factura".
///
/// El contenido de cada comunicado viaja en el atributo onclick del renglón de la lista
/// (ComunicadoVisualizado), que la página ya trajo. El UUID de la factura a cancelar
/// viene dentro del Cuerpo.
/// </summary>
public static class LectorComunicadosSat
{
    public const string AsuntoCancelacion = "Recibiste una solicitud de cancelación de factura";

    static readonly string[] Meses = { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };

    static readonly Regex TablaRegex = new(
        @"<tr\b[^>]*onclick=""([^""]*?)""[^>]*>(.*?)</tr>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex FechaRegex = new(
        @"(\d{2})/([a-z]{3})/(\d{4})\s+(\d{2}):(\d{2})\s+hrs",
        RegexOptions.IgnoreCase);
    static readonly Regex UuidRegex = new(
        @"[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}",
        RegexOptions.IgnoreCase);
    static readonly Regex EnlaceUrlRegex = new(
        @"\(https?://[^)]*\)",
        RegexOptions.IgnoreCase);
    static readonly Regex EncabezadoLeidosRegex = new(
        @"Mensajes\s+le(?:í|i|&iacute;|&#237;|&#xed;)dos",
        RegexOptions.IgnoreCase);

    public static bool EsCancelacion(string? asunto)
        => !string.IsNullOrWhiteSpace(asunto)
           && Normalizar(asunto).StartsWith(Normalizar(AsuntoCancelacion), StringComparison.Ordinal);

    /// <summary>
    /// Lee TODOS los comunicados de la tabla del buzón marcando cuáles están bajo el
    /// encabezado "Mensajes leídos". Se guardan todos, leídos o no, no solo los de
    /// cancelación; los renglones sin id, asunto o fecha se cuentan como omitidos.
    /// </summary>
    public static ComunicadosLeidos LeerTodos(string html)
    {
        List<ComunicadoLeido> comunicados = [];
        int renglonesOmitidos = 0;
        if (string.IsNullOrWhiteSpace(html)) return new ComunicadosLeidos(comunicados, 0);

        var encabezado = EncabezadoLeidosRegex.Match(html);
        int inicioLeidos = encabezado.Success ? encabezado.Index : int.MaxValue;

        foreach (Match fila in TablaRegex.Matches(html))
        {
            var argumentos = TokenizarArgumentosComunicadoVisualizado(
                WebUtility.HtmlDecode(fila.Groups[1].Value));
            // Arguments used by position: [1] is stored as-is, [2] is the id, [3] the subject, [4]
            // the body. Rows with fewer than five are skipped without counting as omitted.
            if (argumentos.Count < 5) continue;

            string idComunicado = argumentos[2];
            // Newlines are flattened so a subject always stays on one line.
            string asunto = EspaciosRegex.Replace(ATexto(argumentos[3]).Replace('\n', ' '), " ").Trim();
            var fecha = LeerFechaRenglon(fila.Groups[2].Value);

            if (string.IsNullOrWhiteSpace(idComunicado) || asunto.Length == 0 || fecha is null)
            {
                renglonesOmitidos++;
                continue;
            }
            // Rows located after the "Mensajes leídos" header count as read. Without the header,
            // inicioLeidos is int.MaxValue, so every row is unread.
            bool leido = fila.Index > inicioLeidos;
            comunicados.Add(new ComunicadoLeido(idComunicado, argumentos[1], asunto, ATexto(argumentos[4]), fecha.Value, leido));
        }
        return new ComunicadosLeidos(comunicados, renglonesOmitidos);
    }

    /// <summary>
    /// Extrae las solicitudes de cancelación de la página del buzón.
    /// Los enlaces (p. ej. el acuse de cancelación) se retiran recortando su URL completa
    /// entre paréntesis antes de buscar UUIDs: ellos mismos llevan UUIDs que no son facturas
    /// a cancelar.
    /// </summary>
    public static IReadOnlyList<SolicitudCancelacionLeida> Leer(string html)
    {
        List<SolicitudCancelacionLeida> solicitudes = [];
        foreach (var comunicado in LeerTodos(html).Comunicados)
        {
            if (!EsCancelacion(comunicado.Asunto)) continue;
            string limpio = EnlaceUrlRegex.Replace(comunicado.Cuerpo, "");
            // Uppercasing before Distinct merges UUIDs that differ only in case.
            var uuids = UuidRegex.Matches(limpio)
                                 .Select(m => m.Value.ToUpperInvariant())
                                 .Distinct()
                                 .ToList();
            // A cancellation message that names no UUID produces no request.
            if (uuids.Count == 0) continue;
            solicitudes.Add(new SolicitudCancelacionLeida(comunicado.IdComunicado, comunicado.Fecha, uuids));
        }
        return solicitudes;
    }

    static readonly Regex SaltoRegex = new(@"<br\s*/?>|</main\s*>|</tr\s*>", RegexOptions.IgnoreCase);
    static readonly Regex ParrafoRegex = new(@"</?(?:p|div|ul|ol|h[1-6])\b[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex ItemRegex = new(@"<li\b[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex CeldaRegex = new(@"</t[dh]\s*>", RegexOptions.IgnoreCase);
    static readonly Regex EnlaceRegex = new(
        @"<a\b[^>]*?\bhref\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex EtiquetaRegex = new(@"<[^>]+>");
    static readonly Regex EspaciosRegex = new(@"[ \t\u00A0]+");
    const char Celda = '\u0001';

    /// <summary>
    /// Rehidrata el HTML del cuerpo de un comunicado a texto plano legible: los enlaces
    /// conservan su destino entre paréntesis, las celdas de tabla se separan con " | " y los
    /// saltos de bloque se vuelven renglones.
    /// </summary>
    internal static string ATexto(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // El cuerpo del comunicado puede traer el HTML escapado dos veces (p. ej. "&amp;iacute;"):
        // si tras el primer decodificado queda algún '&', se decodifica otra vez.
        string texto = WebUtility.HtmlDecode(html);
        if (texto.Contains('&')) texto = WebUtility.HtmlDecode(texto);
        // Links are rewritten before any tag is removed; EtiquetaRegex would otherwise drop the
        // href.
        texto = EnlaceRegex.Replace(texto, AEnlaceTexto);
        texto = ParrafoRegex.Replace(texto, "\n\n");
        texto = ItemRegex.Replace(texto, "\n• ");
        texto = SaltoRegex.Replace(texto, "\n");
        texto = CeldaRegex.Replace(texto, Celda.ToString());
        texto = EtiquetaRegex.Replace(texto, "");
        var lineas = new List<string>();
        foreach (string bruta in texto.Replace("\r", "").Split('\n'))
        {
            string linea = EspaciosRegex.Replace(bruta, " ").Trim();
            if (linea.Contains(Celda))
                // se recortan las celdas vacías del final del renglón
                linea = string.Join(" | ", linea.Split(Celda).Select(c => c.Trim()).Reverse()
                                                .SkipWhile(c => c.Length == 0).Reverse());
            // A list item with no text leaves a lone bullet, which is treated as blank.
            if (linea == "•") linea = "";
            // Leading blank lines are dropped and runs of blank lines shrink to one.
            if (linea.Length == 0 && (lineas.Count == 0 || lineas[^1].Length == 0)) continue;
            lineas.Add(linea);
        }
        while (lineas.Count > 0 && lineas[^1].Length == 0) lineas.RemoveAt(lineas.Count - 1);
        return string.Join("\n", lineas);
    }

    // Un enlace con URL absoluta se escribe como "texto (url)"; si el destino no es una URL
    // o el texto ya es la propia URL, queda solo el texto.
    static string AEnlaceTexto(Match m)
    {
        string href = m.Groups[1].Value.Trim();
        string texto = EspaciosRegex.Replace(EtiquetaRegex.Replace(m.Groups[2].Value, ""), " ").Trim();
        bool url = href.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!url || string.Equals(texto, href, StringComparison.OrdinalIgnoreCase)) return texto;
        // A link with empty text is written as the bare URL.
        return texto.Length == 0 ? href : texto + " (" + href + ")";
    }

    /// <summary>Fecha del renglón en formato "dd/mmm/aaaa hh:mm hrs"; null si no se reconoce.</summary>
    static DateTime? LeerFechaRenglon(string contenido)
    {
        var fm = FechaRegex.Match(contenido);
        if (!fm.Success) return null;
        // Only Spanish lowercase month abbreviations are recognised. The index is 0-based, hence
        // mes + 1.
        int mes = Array.IndexOf(Meses, fm.Groups[2].Value.ToLowerInvariant());
        if (mes < 0) return null;
        try
        {
            return new DateTime(int.Parse(fm.Groups[3].Value), mes + 1, int.Parse(fm.Groups[1].Value),
                                int.Parse(fm.Groups[4].Value), int.Parse(fm.Groups[5].Value), 0);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    static List<string> TokenizarArgumentosComunicadoVisualizado(string onclick)
    {
        int p = onclick.IndexOf("ComunicadoVisualizado(", StringComparison.OrdinalIgnoreCase);
        if (p < 0) return [];
        p += "ComunicadoVisualizado(".Length;
        // The last ')' closes the call, so parentheses inside quoted arguments do not cut it
        // short.
        int fin = onclick.LastIndexOf(')');
        if (fin < p) return [];
        string s = onclick[p..fin];
        var args = new List<string>();
        var cur = new StringBuilder();
        bool enComilla = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A quote toggles quoted mode unless a backslash precedes it, so commas inside quotes
            // stay within one argument.
            if (c == '\'' && (i == 0 || s[i - 1] != '\\'))
            {
                enComilla = !enComilla;
                continue;
            }
            if (c == ',' && !enComilla)
            {
                args.Add(cur.ToString());
                cur.Clear();
                continue;
            }
            // Inside quotes, a backslash-quote pair becomes a literal quote. Outside quotes, the
            // backslash is kept and the following quote is appended as text.
            if (c == '\\' && i + 1 < s.Length && s[i + 1] == '\'' && enComilla)
            {
                cur.Append('\'');
                i++;
                continue;
            }
            cur.Append(c);
        }
        // "()" yields no arguments, but "a," yields two, the second empty.
        if (cur.Length > 0 || args.Count > 0) args.Add(cur.ToString());
        return args.Select(arg => arg.Trim()).ToList();
    }

    static string Normalizar(string s)
    {
        // Accents, HTML entities, case and extra spaces are removed, so "cancelacion" or
        // "cancelaci&oacute;n" still match. StartsWith accepts subjects that carry extra trailing
        // text.
        string d = WebUtility.HtmlDecode(s).Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return Regex.Replace(sb.ToString().ToUpperInvariant(), @"\s+", " ").Trim();
    }
}
