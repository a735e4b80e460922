using System.Globalization;
using System.Text.RegularExpressions;
using DescargaXML.Core.CargaManual;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Infonavit;

/// <summary>
/// Lee el Reporte de Avisos de Retención y Suspensión de Descuentos que expide
/// FortaleceINFONAVIT: la lista de avisos ya tramitados por el patrón.
/// </summary>
public sealed record ReporteAvisosLeido(
    string RegistroPatronal,
    IReadOnlyList<AvisoLeido> Avisos);

public sealed record ResultadoLecturaAvisos(ReporteAvisosLeido? Reporte, string? Error);

/// <summary>
/// LECTOR DE COORDENADAS, no de texto corrido.
///
/// En texto corrido la columna de tipo de descuento queda mezclada con el motivo
/// del renglón de arriba. Lo que sí da el PDF son coordenadas, así que el renglón
/// sale de agrupar por altura y la columna la dice la X del encabezado.
/// </summary>
public static class LectorReporteAvisosPdf
{
    private const string NoEsReporte = "El PDF no es un Reporte de Avisos de Retención y Suspensión de Descuentos del INFONAVIT.";

    private const double PieTolerancia = 2;

    // Columnas del reporte: NSS, CRÉDITO, FOLIO, NOMBRE, TIPO AVISO, MOTIVO, FECHA,
    // DESCUENTO, TIPO DESCUENTO. NOMBRE no se guarda — la privacidad manda.
    private const int ColNss = 0;
    private const int ColCredito = 1;
    private const int ColFolio = 2;
    private const int ColTipoAviso = 4;
    private const int ColMotivo = 5;
    private const int ColFecha = 6;
    private const int ColDescuento = 7;
    private const int ColTipoDescuento = 8;

    private static readonly string[] Encabezados =
    [
        "numero", "folio", "nombre", "tipo", "motivo", "fecha", "descuento"
    ];

    public static ResultadoLecturaAvisos Leer(byte[] pdf)
    {
        IReadOnlyList<PalabraPdf> palabras;
        try
        {
            // Any failure to extract words, whatever the cause, is reported the same way as a PDF
            // lacking the report title.
            palabras = ExtractorPalabrasPdf.Extraer(pdf);
        }
        catch
        {
            return new ResultadoLecturaAvisos(null, NoEsReporte);
        }

        return Leer(palabras);
    }

    public static ResultadoLecturaAvisos Leer(IReadOnlyList<PalabraPdf> palabras)
    {
        var texto = TextoPdf.Plano(string.Join(" ", palabras.Select(p => p.Texto)), true);
        // Whitespace is collapsed so the title still matches when the PDF breaks it across lines
        // or spaces it oddly.
        if (!Regex.Replace(texto, @"\s+", " ").Contains("reporte de avisos de retencion"))
        {
            return new ResultadoLecturaAvisos(null, NoEsReporte);
        }

        // Registro patronal: el que aparece a la derecha de "Patronal:" y total de
        // avisos a la derecha de "avisos:".
        var registroPatronal = DerechaDe(palabras, "Patronal:", t => Regex.IsMatch(t, @"^[A-Z0-9][0-9]{10}$"));
        var totalTexto = DerechaDe(palabras, "avisos:", t => int.TryParse(t, out _));
        // Both values are required. Each is taken from the first occurrence of its label in the
        // whole document.
        if (registroPatronal is null || totalTexto is null)
        {
            return new ResultadoLecturaAvisos(null, "No se encontró el registro patronal o el total de avisos en el reporte.");
        }

        var totalDeclarado = int.Parse(totalTexto, CultureInfo.InvariantCulture);

        var avisos = new List<AvisoLeido>();
        foreach (var pagina in palabras.GroupBy(p => p.Pagina).OrderBy(g => g.Key))
        {
            var lista = pagina.ToList();

            // Hay un encabezado de columnas por hoja; se re-mide en cada una.
            var folio = lista.FirstOrDefault(p => p.Texto == "Folio");
            // A page with no "Folio" header adds no rows. Any rows lost this way are caught by the
            // total check at the end.
            if (folio is null)
            {
                continue;
            }

            // The header row is every word within 2 units vertically of the first "Folio" on the
            // page.
            var renglon = lista
                .Where(p => Math.Abs(p.Y - folio.Y) < PieTolerancia)
                .OrderBy(p => p.X).ToList();
            // Each header word left after dropping type continuations opens one column. The count
            // must equal the nine column indexes used below.
            var columnas = renglon
                .Where((p, i) => Encabezados.Contains(Sin(p.Texto)) && !EsContinuacionDeTipo(renglon, i))
                .Select(p => p.X)
                .ToList();
            if (columnas.Count != 9)
            {
                return new ResultadoLecturaAvisos(null, "No se reconocen las columnas del reporte.");
            }

            // Pie de página: la línea donde "AVISO" va a la izquierda de "SOBRE".
            // Los renglones terminan antes de ella.
            var pie = lista
                .Where(p => p.Texto == "SOBRE" && lista.Any(a => a.Texto == "AVISO" && Math.Abs(a.Y - p.Y) < PieTolerancia && a.X < p.X))
                .Select(p => p.Y - PieTolerancia)
                .DefaultIfEmpty(double.MaxValue)
                .Min();

            // Y grows down the page. Words within 26 units below the header belong to the rest of
            // the header. A row exists only where an 11-digit word falls in the NSS column.
            var filas = lista
                .Where(p => p.Y > folio.Y + 26 && p.Y < pie && ColumnaDe(p, columnas) == ColNss && Regex.IsMatch(p.Texto, @"^\d{11}$"))
                .OrderBy(p => p.Y)
                .ToList();

            for (var i = 0; i < filas.Count; i++)
            {
                // A row's band runs from 1 unit above its NSS to 1 unit above the next NSS, or to
                // the footer for the last row. For example, NSS at Y=300 and the next at Y=330
                // give the band [299, 329).
                var desde = filas[i].Y - 1;
                var hasta = i + 1 < filas.Count ? filas[i + 1].Y - 1 : pie;

                // Las celdas de texto largo se parten en palabras; se vuelven a pegar.
                var celdas = lista
                    .Where(p => p.Y >= desde && p.Y < hasta)
                    .OrderBy(p => p.Y).ThenBy(p => p.X)
                    .GroupBy(p => ColumnaDe(p, columnas))
                    .ToDictionary(g => g.Key, g => g.Select(p => p.Texto).ToList());

                // Identifiers and amounts are glued without spaces. Free text keeps spaces between
                // its pieces.
                string Campo(int c) => celdas.TryGetValue(c, out var v) ? string.Concat(v) : "";
                string Linea(int c) => celdas.TryGetValue(c, out var v) ? string.Join(" ", v) : "";
                var (aviso, error) = Armar(
                    Campo(ColNss), Campo(ColCredito), Campo(ColFolio),
                    Linea(ColTipoAviso), Linea(ColMotivo), Campo(ColFecha),
                    Campo(ColDescuento), Linea(ColTipoDescuento));

                if (error is not null)
                {
                    // Rows are numbered across all pages, so this is the row's position in the
                    // whole report. The first bad row aborts the read.
                    return new ResultadoLecturaAvisos(null, $"Renglón {avisos.Count + 1}: {error}.");
                }

                avisos.Add(aviso!);
            }
        }

        // A row that is never recognized, such as an NSS outside column 0, shows up here as a
        // count mismatch.
        if (avisos.Count != totalDeclarado)
        {
            return new ResultadoLecturaAvisos(
                null, $"El reporte dice {totalDeclarado} avisos y se leyeron {avisos.Count}.");
        }

        return new ResultadoLecturaAvisos(new ReporteAvisosLeido(registroPatronal, avisos), null);
    }

    private static (AvisoLeido? Aviso, string? Error) Armar(
        string nss, string credito, string folio,
        string tipoAviso, string motivo, string fecha, string descuento, string tipoDescuento)
    {
        // The NSS must be 11 digits, the credit number 10 digits, and the folio one capital letter
        // followed by 13 digits.
        if (!Regex.IsMatch(nss, @"^\d{11}$"))
        {
            return (null, $"NSS inválido");
        }

        if (!Regex.IsMatch(credito, @"^\d{10}$"))
        {
            return (null, $"número de crédito inválido");
        }

        if (!Regex.IsMatch(folio, @"^[A-Z]\d{13}$"))
        {
            return (null, $"folio inválido ({folio})");
        }

        var tipo = Sin(tipoAviso);
        var clasificacion = tipo switch
        {
            var t when t.StartsWith("retenc") => (ClasificacionAviso?)ClasificacionAviso.Retencion,
            var t when t.StartsWith("modific") => ClasificacionAviso.Modificacion,
            var t when t.StartsWith("suspens") => ClasificacionAviso.Suspension,
            _ => null,
        };
        if (clasificacion is null)
        {
            return (null, $"tipo de aviso desconocido ({tipoAviso})");
        }

        // The date must have a two-digit day, a two-digit month and a four-digit year.
        if (!DateOnly.TryParseExact(fecha, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaGestion))
        {
            return (null, "fecha inválida");
        }

        // "$ 1 , 240" o "$ 240": el "$" y las comas son ruido del render.
        decimal? importe = null;
        // "$ 1 , 240" glues to "$1,240" and becomes 1240. An empty cell leaves the amount null.
        var montoTexto = descuento.Replace("$", "").Replace(",", "");
        if (montoTexto.Length > 0)
        {
            if (!decimal.TryParse(montoTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto))
            {
                return (null, "descuento inválido");
            }

            importe = monto;
        }

        var tipoDesc = Sin(tipoDescuento);
        // "porcentaje" is checked first and wins over later keywords. An empty cell gives null,
        // and unmatched text gives "?", which is rejected just below.
        string? tipoDescuentoCodigo = tipoDesc.Length == 0
            ? null
            : tipoDesc.Contains("porcentaje") ? "01"
            : tipoDesc.Contains("pesos") ? "02"
            : tipoDesc.Contains("salario") || tipoDesc.Contains("veces") || tipoDesc.Contains("vsm") || tipoDesc.Contains("umi") ? "03"
            : "?";
        if (tipoDescuentoCodigo == "?")
        {
            return (null, $"tipo de descuento desconocido ({tipoDescuento})");
        }

        // Only suspensions may lack an amount or a discount type.
        if (clasificacion != ClasificacionAviso.Suspension && (tipoDescuentoCodigo is null || importe is null))
        {
            return (null, "falta el descuento o su tipo");
        }

        // El motivo es texto libre: se recorta y se acota al largo de la columna.
        var motivoLimpio = motivo.Trim();
        // Suspensions never carry an amount or a discount type, even if the PDF shows them. The
        // reason is cut to 200 characters.
        return (new AvisoLeido(
            nss, credito, folio, clasificacion.Value,
            motivoLimpio.Length > 200 ? motivoLimpio[..200] : motivoLimpio,
            fechaGestion,
            clasificacion == ClasificacionAviso.Suspension ? null : tipoDescuentoCodigo,
            clasificacion == ClasificacionAviso.Suspension ? null : importe), null);
    }

    private static string? DerechaDe(IReadOnlyList<PalabraPdf> palabras, string etiqueta, Func<string, bool> condicion)
    {
        var marca = palabras.FirstOrDefault(p => p.Texto == etiqueta);
        if (marca is null)
        {
            return null;
        }

        // The value is the nearest word to the right on the same page, within 3 units vertically,
        // that passes the condition.
        return palabras
            .Where(p => p.Pagina == marca.Pagina && Math.Abs(p.Y - marca.Y) < 3 && p.X > marca.X && condicion(p.Texto))
            .OrderBy(p => p.X)
            .Select(p => p.Texto)
            .FirstOrDefault();
    }

    // La segunda mitad del TIPO DE AVISO: "de" y "Retención" — o "del" y "Descuento"
    // — entran al renglón como encabezado por haber quedado sobre la línea de las
    // columnas. Una palabra precedida por "tipo" y "de"/"del" no abre columna.
    private static bool EsContinuacionDeTipo(List<PalabraPdf> renglon, int i) =>
        i >= 2 &&
        Sin(renglon[i - 1].Texto) is "de" or "del" &&
        Sin(renglon[i - 2].Texto) == "tipo";

    private static int ColumnaDe(PalabraPdf palabra, IReadOnlyList<double> columnas)
    {
        // La palabra cae en la última columna cuyo encabezado empieza, con 8 puntos
        // de holgura, a su izquierda.
        var columna = 0;
        for (var i = 0; i < columnas.Count; i++)
        {
            // For example, with headers at X=40 and X=120, a word at X=115 goes to column 1
            // because 112 ≤ 115. Words left of every header fall into column 0.
            if (columnas[i] - 8 <= palabra.X)
            {
                columna = i;
            }
        }
        return columna;
    }

    private static string Sin(string texto) => TextoPdf.Plano(texto, true).Trim();
}
