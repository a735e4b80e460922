using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Declaraciones;

// Lee de la Declaración la sección de ingresos nominales: los ingresos facturados, los
// conceptos a disminuir y los adicionales. Comprueba que facturados − disminuir + adicionales
// cuadre con el renglón de ingresos nominales.
//
// El lector va por posiciones: las palabras se agrupan en renglones por página y Y, y el
// importe es la última palabra del renglón si queda a la derecha de XMinimaImporte.
//
// Persona física: su declaración no se lee.
public static class LectorIngresosDeclaracion
{
    public const int Version = 2;

    private const double ToleranciaLinea = 3;
    private const double XMinimaImporte = 290;

    // Distancia vertical máxima entre una pregunta partida y su continuación.
    private const double SaltoMaximoPregunta = 12;
    private const decimal Tolerancia = 1m;

    // Un importe: cifras con o sin separador de miles y con decimales opcionales.
    private static readonly Regex Numero =
        new(@"^(\d{1,3}(,\d{3})+|\d+)(\.\d+)?$", RegexOptions.Compiled);

    // Los renglones que empiezan más a la derecha no son conceptos.
    private const double XMaximaConcepto = 90;

    // Renglones de facturas: empiezan con el nombre del mes.
    private static readonly System.Collections.Generic.HashSet<string> Meses = new(StringComparer.Ordinal)
    {
        "ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO",
        "JULIO", "AGOSTO", "SEPTIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE",
    };

    /// <summary>
    /// For a natural person the PDF is never parsed.
    /// </summary>
    public static ResultadoIngresos Leer(byte[] pdf, TipoPersona persona) =>
        persona == TipoPersona.Fisica ? FisicaSinLector() : Leer(ExtractorPalabrasPdf.Extraer(pdf), persona);

    public static ResultadoIngresos Leer(IReadOnlyList<PalabraPdf> palabras, TipoPersona persona)
    {
        if (persona == TipoPersona.Fisica) return FisicaSinLector();

        var lineas = UnirPreguntasPartidas(Agrupar(palabras));

        int renglon = lineas.FindIndex(l => l.Etiqueta == "INGRESOS NOMINALES FACTURADOS" && l.Importe is not null);

        // Sin el renglón de facturados: si tampoco está la etiqueta, la declaración no trae la sección.
        if (renglon < 0)
        {
            // If the label is present but has no amount, the result is NoCuadra, not SinSeccion.
            if (!lineas.Any(l => l.Etiqueta == "INGRESOS NOMINALES FACTURADOS"))
                return new ResultadoIngresos(
                    EstadoIngresosDeclaracion.SinSeccion, Array.Empty<RenglonIngreso>(),
                    default, default, null);

            return new ResultadoIngresos(
                EstadoIngresosDeclaracion.NoCuadra, Array.Empty<RenglonIngreso>(),
                default, default, "No se encontró el importe de ingresos nominales facturados.");
        }

        decimal facturados = lineas[renglon].Importe!.Value;

        int q1 = BuscarDesde(lineas, renglon + 1,
            l => l.Etiqueta.StartsWith("TIENES INGRESOS NOMINALES A DISMINUIR", StringComparison.Ordinal));
        // The search starts after the later of the invoiced row and the first question, so a
        // missing first question (-1) does not move the start back.
        int q2 = BuscarDesde(lineas, Math.Max(renglon, q1) + 1,
            l => l.Etiqueta.StartsWith("TIENES INGRESOS NOMINALES ADICIONALES", StringComparison.Ordinal));
        // The total row is searched only after both questions.
        int titulo = Math.Max(renglon, Math.Max(q1, q2)) + 1;
        int nominales = BuscarDesde(lineas, titulo, l => l.Etiqueta == "INGRESOS NOMINALES");

        (int? ingresos, int? isr) = Facturas(lineas, renglon + 1, q1 >= 0 ? q1 : lineas.Count);

        if (nominales < 0 || lineas[nominales].Importe is null)
            return new ResultadoIngresos(
                EstadoIngresosDeclaracion.NoCuadra, Array.Empty<RenglonIngreso>(),
                ingresos, isr, "No se encontró el renglón Ingresos nominales.");

        // Deductions end at the second question, or at the nominal row when that question is
        // missing.
        var disminucion = Responde(lineas, q1) ? Conceptos(lineas, q1 + 1, q2 >= 0 ? q2 : nominales) : new();
        var adicionales = Responde(lineas, q2) ? Conceptos(lineas, q2 + 1, nominales) : new();

        decimal nominal = lineas[nominales].Importe!.Value;
        decimal calculado = facturados - disminucion.Sum(x => x.Item2) + adicionales.Sum(x => x.Item2);
        // With a tolerance of 1, 1,000 − 200 + 50 = 850 checked against 850.4 passes, but against
        // 852 it fails.
        if (Math.Abs(calculado - nominal) > Tolerancia)
            return new ResultadoIngresos(
                EstadoIngresosDeclaracion.NoCuadra, Array.Empty<RenglonIngreso>(), ingresos, isr,
                $"Facturados − disminuir + adicionales = {calculado.ToString("N0", CultureInfo.InvariantCulture)}, pero los nominales son {nominal.ToString("N0", CultureInfo.InvariantCulture)}.");

        // Order numbers start at 1 and follow the list: invoiced first, then deductions, then
        // additions, then nominal.
        var renglones = new List<RenglonIngreso> { new(TipoIngresoDeclarado.Facturados, "", facturados, 1) };
        foreach ((string concepto, decimal monto) in disminucion)
            renglones.Add(new(TipoIngresoDeclarado.ADisminuir, concepto, monto, renglones.Count + 1));
        foreach ((string concepto, decimal monto) in adicionales)
            renglones.Add(new(TipoIngresoDeclarado.Adicional, concepto, monto, renglones.Count + 1));
        renglones.Add(new(TipoIngresoDeclarado.Nominales, "", nominal, renglones.Count + 1));

        return new ResultadoIngresos(EstadoIngresosDeclaracion.Leidos, renglones, ingresos, isr, null);
    }

    private static ResultadoIngresos FisicaSinLector() => new(
        EstadoIngresosDeclaracion.SinLeer, Array.Empty<RenglonIngreso>(),
        default, default, "Persona física: falta el lector de su declaración.");

    private sealed record Linea(IReadOnlyList<PalabraPdf> Palabras, string Etiqueta, string TextoOriginal, decimal? Importe)
    {
        public double X => Palabras[0].X;
        public double Y => Palabras[0].Y;
        public int Pagina => Palabras[0].Pagina;
    }

    private static List<Linea> Agrupar(IReadOnlyList<PalabraPdf> palabras)
    {
        var lineas = new List<Linea>();
        var actual = new List<PalabraPdf>();
        // Sorting by page, then Y, then X makes each row a run of words whose Y lies within
        // ToleranciaLinea of the row's first word. Comparing against the first word, not the
        // previous one, stops slow drift from merging rows.
        foreach (var p in palabras.OrderBy(p => p.Pagina).ThenBy(p => p.Y).ThenBy(p => p.X))
        {
            if (actual.Count > 0 && (p.Pagina != actual[0].Pagina || p.Y - actual[0].Y > ToleranciaLinea))
            {
                lineas.Add(Crear(actual));
                actual = new();
            }
            actual.Add(p);
        }
        if (actual.Count > 0) lineas.Add(Crear(actual));
        return lineas;
    }

    private static Linea Crear(List<PalabraPdf> palabras)
    {
        // El importe es la última palabra del renglón, si no es la única, queda a la derecha
        // de XMinimaImporte y tiene forma de número.
        var orden = palabras.OrderBy(p => p.X).ToList();
        decimal? importe = null;
        var ultima = orden[^1];
        // A one-word row never yields an amount, so a lone number stays in the label. For example,
        // "1,234,567.89" at X 300 becomes 1234567.89.
        if (orden.Count > 1 && ultima.X >= XMinimaImporte && Numero.IsMatch(ultima.Texto))
        {
            importe = decimal.Parse(ultima.Texto.Replace(",", ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            orden.RemoveAt(orden.Count - 1);
        }
        string texto = string.Join(' ', orden.Select(p => p.Texto)).Trim();
        return new(palabras.OrderBy(p => p.X).ToList(), Normalizar(texto), texto, importe);
    }

    // Una pregunta "TIENES ..." sin signo de cierre sigue en el renglón de abajo: se unen los
    // dos renglones y las respuestas SI/NO pasan al final del texto.
    private static List<Linea> UnirPreguntasPartidas(List<Linea> lineas)
    {
        var salida = new List<Linea>(lineas.Count);
        for (int i = 0; i < lineas.Count; i++)
        {
            var l = lineas[i];
            // A row is joined only if the next row is on the same page, carries no amount and lies
            // at most SaltoMaximoPregunta below.
            if (l.Etiqueta.StartsWith("TIENES ", StringComparison.Ordinal)
                && !l.TextoOriginal.Contains('?')
                && i + 1 < lineas.Count
                && lineas[i + 1] is var r && r.Pagina == l.Pagina
                && r.Importe is null && r.Y - l.Y <= SaltoMaximoPregunta)
            {
                var palabras = l.Palabras.Concat(r.Palabras).ToList();
                // SI/NO words are moved to the end so that Responde's EndsWith(" SI") holds even
                // when the answer was printed on the first of the two rows.
                var orden = palabras.Where(p => !EsRespuesta(p)).Concat(palabras.Where(EsRespuesta)).ToList();
                string texto = string.Join(' ', orden.Select(p => p.Texto)).Trim();
                salida.Add(new Linea(orden, Normalizar(texto), texto, null));
                // The continuation row has been merged, so it is skipped.
                i++; // consumida
            }
            else salida.Add(l);
        }
        return salida;
    }

    // Una palabra que, normalizada, es una respuesta SI o NO.
    internal static bool EsRespuesta(PalabraPdf p)
    {
        string texto = Normalizar(p.Texto);
        return texto is "SI" or "NO";
    }

    // Quita los signos de interrogación y los acentos, pasa a mayúsculas y junta los espacios.
    internal static string Normalizar(string texto)
    {
        // Upper-casing, then decomposing and dropping non-spacing marks, turns "Sí" into "SI". It
        // also turns "Ñ" into "N".
        string forma = texto.Replace("¿", "").Replace("?", "").ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var s = new StringBuilder(forma.Length);
        foreach (char c in forma)
            if (char.GetUnicodeCategory(c) is not (UnicodeCategory.NonSpacingMark))
                s.Append(c);
        return Regex.Replace(s.ToString().Normalize(NormalizationForm.FormC), @"\s+", " ").Trim();
    }

    private static int BuscarDesde(List<Linea> lineas, int desde, Func<Linea, bool> condicion)
    {
        for (int i = Math.Max(desde, 0); i < lineas.Count; i++)
            if (condicion(lineas[i])) return i;
        return -1;
    }

    /// <summary>
    /// An index of -1 (question not found) counts as not answered, so that section gives no
    /// concepts.
    /// </summary>
    private static bool Responde(List<Linea> lineas, int indice)
        => indice >= 0 && lineas[indice].Etiqueta.EndsWith(" SI", StringComparison.Ordinal);

    // ── Renglones de facturas ────────────────────────────────────────────────
    //
    // Los renglones que empiezan con un mes llevan sus cifras enteras: la penúltima es el ISR
    // y la última los ingresos. Se suman los renglones que traen al menos dos cifras.
    private static (int?, int?) Facturas(List<Linea> lineas, int desde, int hasta)
    {
        int? ingresos = null, isr = null;
        for (int i = desde; i < hasta && i < lineas.Count; i++)
        {
            string[] p = Normalizar(string.Join(' ', lineas[i].Palabras.Select(w => w.Texto))).Split(' ');
            // A row needs a month word plus at least two more tokens.
            if (p.Length < 3 || !Meses.Contains(p[0])) continue;

            // Only whole numbers, with or without thousands commas, count; tokens with decimals
            // are ignored.
            var cifras = p.Skip(1).Where(t => Regex.IsMatch(t, @"^\d{1,3}(,\d{3})*$"))
                .Select(t => int.Parse(t.Replace(",", ""), CultureInfo.InvariantCulture)).ToList();
            // Both totals stay null when no row qualifies, which keeps "no rows" apart from a zero
            // total.
            if (cifras.Count >= 2)
            {
                isr = (isr ?? 0) + cifras[^2];
                ingresos = (ingresos ?? 0) + cifras[^1];
            }
        }
        return (ingresos, isr);
    }

    private static List<(string, decimal)> Conceptos(List<Linea> lineas, int desde, int hasta)
    {
        var salida = new List<(string, decimal)>();
        int cabecera = BuscarDesde(lineas, desde, l => l.Etiqueta == "CONCEPTO IMPORTE");
        if (cabecera < 0 || cabecera >= hasta) return salida;

        // Tras la cabecera, cada renglón con importe es un concepto y los siguientes sin importe
        // continúan su texto. Al cambiar de página se salta hasta la cabecera repetida.
        bool desborda = false;
        int pagina = lineas[cabecera].Pagina;
        bool tapa = false;

        for (int i = cabecera + 1; i < hasta; i++)
        {
            var l = lineas[i];

            // On a new page, rows are skipped up to the repeated header, and the first concept
            // there does not continue the previous page's text.
            if (l.Pagina != pagina)
            {
                pagina = l.Pagina;
                tapa = true;
                desborda = false;
            }
            if (tapa) { if (l.Etiqueta == "CONCEPTO IMPORTE") tapa = false; continue; }

            // A row starting at or right of XMaximaConcepto is skipped and ends any continuation.
            if (l.X >= XMaximaConcepto) { desborda = false; continue; }

            if (l.Importe is { } genuino)
            {
                salida.Add((Recortar(l.TextoOriginal), genuino));
                desborda = true;
            }
            else if (desborda && l.TextoOriginal.Length > 0)
            {
                var (concepto, monto) = salida[^1];
                salida[^1] = (Recortar(concepto + " " + l.TextoOriginal), monto);
            }
        }
        return salida;
    }

    /// <summary>
    /// Concept text is capped at 300 characters, including after continuation text is added.
    /// </summary>
    private static string Recortar(string texto) =>
        texto.Length <= 300 ? texto : texto[..300];
}
