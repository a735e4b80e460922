/*
 * Reads payroll totals and per-month payroll figures out of SAT viewer HTML with regular
 * expressions, not an HTML parser, and holds no state besides the static patterns. LeerAcumulado
 * indexes every table row by its normalized first cell, picks rows by keyword and reads amounts by
 * column position; it also pulls the covered period's months and the update date from the page
 * text. LeerDetalleMensual splits the page at each "titulos-" div, takes the month columns from
 * the header after the last "CONCEPTO", and lines up each row's bold texts with those months. Both
 * rely on Texto, Normalizar and Monto to turn markup into comparable keys and decimals, with
 * unreadable amounts becoming 0.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.VisorSat;

/// <summary>Lee los cuadros de nómina del visor del SAT.</summary>
public static class LectorVisorNomina
{
    /// <summary>
    /// Lazy matching with Singleline lets a row or cell span lines while ending at the nearest
    /// closing tag.
    /// </summary>
    private static readonly Regex Tr = new(@"<tr\b[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Celda = new(@"<t[dh]\b[^>]*>(.*?)</t[dh]>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Etiquetas = new("<[^>]+>", RegexOptions.Singleline);
    /// <summary>
    /// The non-greedy \S*? absorbs whatever follows "Actualizaci" (an accented letter or an entity)
    /// before the colon and the dd/mm/yyyy digits.
    /// </summary>
    private static readonly Regex Actualizacion = new(@"Actualizaci\S*?:\s*(\d{2})/(\d{2})/(\d{4})", RegexOptions.IgnoreCase);
    /// <summary>
    /// After the "Periodo que ampara" label it skips to the celdaconborde div holding a four-digit
    /// number, then captures the trimmed text of the next two divs; group 1 becomes meses and group
    /// 2 periodoInicio.
    /// </summary>
    private static readonly Regex Periodo = new(@"Periodo\s+que\s+ampara.*?celdaconborde[^>]*>\s*\d{4}\s*</div>\s*<div[^>]*>\s*([^<]+?)\s*</div>\s*<div[^>]*>\s*([^<]+?)\s*</div>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    // Cuadro por meses (TitulosMeses): cada fila empieza en <div id="titulos-...
    private static readonly Regex BloqueFila = new(@"<div\s+id=""titulos-", RegexOptions.IgnoreCase);
    private static readonly Regex Negrita = new(@"<b>(.*?)</b>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// The abbreviation must be the whole text between &gt; and &lt;, so month names inside longer
    /// text are not matched.
    /// </summary>
    private static readonly Regex MesAbreviado = new(@">\s*(ENE|FEB|MAR|ABR|MAY|JUN|JUL|AGO|SEP|OCT|NOV|DIC)\s*<", RegexOptions.IgnoreCase);
    private static readonly string[] Abreviaturas = ["ENE", "FEB", "MAR", "ABR", "MAY", "JUN", "JUL", "AGO", "SEP", "OCT", "NOV", "DIC"];

    public static AcumuladoNominaLeido LeerAcumulado(string html)
    {
        // A null page is read as empty: no row matches, so all amounts are 0 and months and date
        // stay null.
        html ??= "";
        var filas = new Dictionary<string, List<string>>();
        foreach (Match tr in Tr.Matches(html))
        {
            List<string> celdas = Celda.Matches(tr.Groups[1].Value)
                .Select(m => Texto(m.Groups[1].Value))
                .ToList();
            // Rows with fewer than two cells are skipped, and TryAdd keeps only the first row for
            // a repeated label.
            if (celdas.Count < 2) continue;
            string etiqueta = Normalizar(celdas[0]);
            if (etiqueta.Length > 0) filas.TryAdd(etiqueta, celdas);
        }

        // Yields null when no label matches; CeldaEn then gives "" and Monto turns that into 0.
        List<string>? Fila(Func<string, bool> criterio) => filas.FirstOrDefault(kv => criterio(kv.Key)).Value;
        static string CeldaEn(List<string>? f, int i) => f is not null && i < f.Count ? f[i] : "";
        // Total prefers column 2 and falls back to column 1, so ["TOTAL PAGADO", "$1,000.00"]
        // gives 1000; Civil prefers column 4, then 2, then 1; Tercera reads column 3 only.
        static decimal Total(List<string>? f) => Monto(CeldaEn(f, 2) != "" ? CeldaEn(f, 2) : CeldaEn(f, 1));
        static decimal Civil(List<string>? f) => Monto(CeldaEn(f, 4) != "" ? CeldaEn(f, 4) : CeldaEn(f, 2) != "" ? CeldaEn(f, 2) : CeldaEn(f, 1));
        static decimal Tercera(List<string>? f) => Monto(CeldaEn(f, 3));

        List<string>? total   = Fila(k => k == "TOTAL PAGADO");
        List<string>? exento  = Fila(k => k.Contains("EXENTO"));
        List<string>? subCau  = Fila(k => k.Contains("SUBSIDIO") && k.Contains("CAUSADO"));
        List<string>? subEnt  = Fila(k => k.Contains("SUBSIDIO") && k.Contains("ENTREGADO"));
        // The worker count is parsed as a decimal and cast to int, dropping any fraction.
        List<string>? personas = Fila(k => k.Contains("TRABAJADORES"));
        List<string>? isrRet  = Fila(k => k.Contains("ISR") && k.Contains("RETENIDO"));
        List<string>? isrEnt  = Fila(k => k.Contains("ISR") && k.Contains("ENTERADO"));

        int? meses = null, periodoInicio = null;
        Match per = Periodo.Match(html);
        if (per.Success)
        {
            meses = NumeroMes(per.Groups[1].Value);
            periodoInicio = NumeroMes(per.Groups[2].Value);
        }

        DateOnly? actualizado = null;
        Match act = Actualizacion.Match(html);
        if (act.Success &&
            DateOnly.TryParseExact($"{act.Groups[1].Value}/{act.Groups[2].Value}/{act.Groups[3].Value}", "dd/MM/yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed))
        {
            actualizado = parsed;
        }

        // Withheld and paid ISR each add the Total column to the third column.
        return new AcumuladoNominaLeido(Total(total), Tercera(total),
            Civil(exento), Civil(subCau), Civil(subEnt),
            (int)Total(personas), (int)Tercera(personas),
            Total(isrRet) + Tercera(isrRet), Total(isrEnt) + Tercera(isrEnt),
            meses, periodoInicio, actualizado);
    }

    /// <summary>Lee el cuadro por meses (comprobantes y montos por mes calculado).</summary>
    public static IReadOnlyList<MesNominaLeido> LeerDetalleMensual(string html)
    {
        var salida = new List<MesNominaLeido>();
        if (string.IsNullOrEmpty(html)) return salida;

        MatchCollection bloques = BloqueFila.Matches(html);
        if (bloques.Count == 0) return salida;

        // Los meses vienen después de "CONCEPTO", antes de la primera fila por concepto.
        string cabecera = html[..bloques[0].Index];
        int inicio = cabecera.LastIndexOf("CONCEPTO", StringComparison.OrdinalIgnoreCase);
        if (inicio < 0) return salida;
        List<int> numerosMes = MesAbreviado.Matches(cabecera[inicio..])
            .Select(m => Array.IndexOf(Abreviaturas, m.Groups[1].Value.ToUpperInvariant()) + 1)
            .ToList();
        if (numerosMes.Count == 0) return salida;

        var filas = new Dictionary<string, List<string>>();
        for (int i = 0; i < bloques.Count; i++)
        {
            // Each block runs from its marker to the next marker, or to the end of the page for
            // the last one.
            int fin = i + 1 < bloques.Count ? bloques[i + 1].Index : html.Length;
            List<string> textos = Negrita.Matches(html[bloques[i].Index..fin]).Select(m => Texto(m.Groups[1].Value)).ToList();
            // A row needs its label, one skipped bold text, and one value per month; with three
            // months it needs at least five bold texts.
            if (textos.Count < 2 + numerosMes.Count) continue;
            filas.TryAdd(Normalizar(textos[0]), textos.Skip(2).Take(numerosMes.Count).ToList());
        }

        // V gives 0 when the label is absent or the row has fewer values than the month index.
        static decimal V(Dictionary<string, List<string>> fuente, string etiqueta, int idx) =>
            fuente.TryGetValue(etiqueta, out List<string>? c) && idx < c.Count ? Monto(c[idx]) : 0m;
        // En ISR retenido el SAT parte la celda cuando hay asimilados a salarios.
        bool partida = filas.ContainsKey("TOTAL ISR RETENIDO POR SUELDOS") || filas.ContainsKey("TOTAL ISR RETENIDO POR ASIMILADOS A SALARIOS");

        // One entry is produced per header month even when no row matched, leaving its figures at
        // 0.
        for (int i = 0; i < numerosMes.Count; i++)
        {
            salida.Add(new MesNominaLeido(
                Mes: numerosMes[i],
                Comprobantes: (int)V(filas, "COMPROBANTES EMITIDOS", i),
                PagosSalarios: V(filas, "PAGOS TOTALES POR SUELDOS Y SALARIOS", i),
                PagosAsimilados: V(filas, "PAGOS TOTALES POR ASIMILADOS A SALARIOS", i),
                Subsidio: V(filas, "SUBSIDIO PARA EL EMPLEO", i),
                IsrRetenido: partida ? V(filas, "TOTAL ISR RETENIDO POR SUELDOS", i) + V(filas, "TOTAL ISR RETENIDO POR ASIMILADOS A SALARIOS", i)
                                     : V(filas, "ISR RETENIDO", i),
                IsrEnteradoSalarios: V(filas, "IMPUESTO ENTERADO POR SALARIOS", i),
                IsrEnteradoAsimilados: V(filas, "IMPUESTO ENTERADO POR ASIMILADOS A SALARIOS", i)));
        }
        return salida;
    }

    private static readonly string[] Meses = ["ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO", "JULIO", "AGOSTO", "SEPTIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE"];

    private static int? NumeroMes(string nombre)
    {
        // Normalizing first makes "Septiembre" or "SEPTIEMBRE " match; an unknown name gives null.
        int i = Array.IndexOf(Meses, Normalizar(nombre));
        return i < 0 ? null : i + 1;
    }

    /// <summary>
    /// "$" and commas are stripped because thousands separators are not allowed in the parse, so
    /// "-$1,234.50" becomes -1234.50; anything else unparsable gives 0.
    /// </summary>
    private static decimal Monto(string s) =>
        decimal.TryParse(s.Replace("$", "").Replace(",", "").Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out decimal v) ? v : 0m;

    private static string Texto(string fragmento) =>
        WebUtility.HtmlDecode(Etiquetas.Replace(fragmento, "")).Replace('\u00AD', ' ').Trim();

    private static string Normalizar(string s)
    {
        // FormD splits accented letters into a base letter plus a combining mark, and the loop
        // drops the marks, so "Retención" becomes "RETENCION".
        string noAcentos = WebUtility.HtmlDecode(s).Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(noAcentos.Length);
        foreach (char c in noAcentos)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        // Collapsing whitespace runs lets labels broken across lines match the single-spaced
        // constants.
        return Regex.Replace(sb.ToString().ToUpperInvariant(), @"\s+", " ").Trim();
    }
}
