using System.Globalization;
using System.Text.RegularExpressions;
using DescargaXML.Core.Pdf.Cfdi;
using MigraDocCore.DocumentObjectModel;
using PdfSharpCore.Drawing;

namespace DescargaXML.Core.Pdf;

/// <summary>PDF de un reporte: cada <see cref="TablaPdf"/> en su propia sección, con título, subtítulo y notas.</summary>
public static class GeneradorPdfReporte
{
    private const double AnchoCartaCm = 21.59;
    private const double AltoCartaCm = 27.94;
    private const double MargenCm = 0.5;

    public static byte[] Generar(params IReadOnlyList<TablaPdf> tablas)
    {
        var doc = EstiloCfdi.NuevoDocumento(tablas.Count > 0 ? tablas[0].Titulo : "Reporte");
        foreach (var t in tablas) Agregar(doc, t);
        if (tablas.Count == 0) EstiloCfdi.NuevaSeccion(doc);
        return PdfBase.Renderizar(doc);
    }

    private static void Agregar(Document doc, TablaPdf t)
    {
        var columnas = t.Encabezados.Count;
        var minimos = Minimos(t, columnas);
        // Sin anchos, cada columna pesa lo que pide su texto.
        var pesos = t.AnchosRelativos is { Count: > 0 } a && a.Count == columnas
            ? a.ToArray()
            : minimos;
        // Sin rellenar, los anchos van en centímetros. La hoja se acuesta si la tabla, como la pide
        // quien la arma, no cabe de pie o deja alguna columna más angosta que su texto.
        var dePie = AnchoCartaCm - 2 * MargenCm;
        var suma = pesos.Sum();
        var ancho = t.RellenarAnchoUtil ? dePie : suma;
        var horizontal = ancho > dePie || pesos.Where((p, c) => p * ancho < minimos[c] * suma).Any();
        if (horizontal && t.RellenarAnchoUtil) ancho = AltoCartaCm - 2 * MargenCm;
        var anchos = Repartir(pesos, minimos, ancho);

        var s = EstiloCfdi.NuevaSeccion(doc);
        s.PageSetup.Orientation = horizontal ? Orientation.Landscape : Orientation.Portrait;
        s.PageSetup.LeftMargin = s.PageSetup.RightMargin = Unit.FromCentimeter(MargenCm);

        var titulo = s.AddParagraph(t.Titulo);
        titulo.Format.Font.Name = EstiloCfdi.FuenteSemibold;
        titulo.Format.Font.Size = 12;
        titulo.Format.Font.Color = EstiloCfdi.Acento;
        if (!string.IsNullOrWhiteSpace(t.Subtitulo))
        {
            var sub = s.AddParagraph(t.Subtitulo);
            sub.Format.Font.Color = EstiloCfdi.Gris;
        }
        EstiloCfdi.Espacio(s, 6);

        var derecha = Enumerable.Range(0, columnas).Select(i => i < t.AlineaDerecha.Count && t.AlineaDerecha[i]).ToArray();
        var tabla = EstiloCfdi.NuevaTabla(s, anchos, t.Encabezados.ToArray(), derecha);
        foreach (var renglon in t.Filas)
        {
            var r = EstiloCfdi.FilaDatos(tabla, derecha);
            for (var c = 0; c < Math.Min(columnas, renglon.Count); c++)
            {
                var texto = renglon[c].Texto ?? "";
                if (t.SinSimboloMoneda && texto.StartsWith('$')) texto = texto[1..];
                var p = r.Cells[c].AddParagraph();
                p.Format.Font.Size = t.TamanoFuente;
                EstiloCfdi.Texto(p, texto, 30);
            }
        }

        // La tabla que ya trae su columna «Total» suma ella misma cada renglón: sus renglones son de
        // distinta clase (importes, diferencias, conteos) y no se suman entre sí.
        if (t.Totalizable && t.Filas.Count > 0 && t.Encabezados[^1] != "Total")
        {
            var r = EstiloCfdi.FilaDatos(tabla, derecha);
            r.Borders.Top.Width = 0.75;
            r.Borders.Top.Color = EstiloCfdi.Tinta;
            for (var c = 0; c < columnas; c++)
            {
                var texto = c == 0 ? "Total" : derecha[c] ? Total(t, c) : "";
                var p = r.Cells[c].AddParagraph(texto);
                p.Format.Font.Size = t.TamanoFuente;
                p.Format.Font.Name = EstiloCfdi.FuenteSemibold;
            }
        }

        foreach (var nota in t.Notas ?? [])
        {
            var p = s.AddParagraph(nota);
            p.Format.Font.Size = 7.5;
            p.Format.Font.Color = EstiloCfdi.Gris;
            p.Format.SpaceBefore = Unit.FromPoint(4);
        }
    }

    /// <summary>
    /// Ancho en centímetros de lo más largo que no se parte en cada columna (encabezado y celdas, cada
    /// uno con su letra), más el relleno de la celda: más angosta, el texto invade la columna vecina.
    /// Las líneas se parten en los espacios, tras cada guion y cada 30 caracteres (ver EstiloCfdi.Texto).
    /// </summary>
    private static double[] Minimos(TablaPdf t, int columnas)
    {
        using var g = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var encabezado = new XFont(EstiloCfdi.FuenteSemibold, 6.8);
        var celda = new XFont(EstiloCfdi.Fuente, t.TamanoFuente);
        double Ancho(string texto, XFont f) => texto.Split(' ').SelectMany(p => PdfBase.Trocear(p, 30))
            .SelectMany(p => Regex.Split(p, "(?<=-)")).Select(p => g.MeasureString(p, f).Width).DefaultIfEmpty().Max();
        return Enumerable.Range(0, columnas).Select(c => t.Filas.Where(f => c < f.Count)
            .Select(f => Ancho(f[c].Texto ?? "", celda)).Append(Ancho(t.Encabezados[c].ToUpperInvariant(), encabezado))
            .Max() + 6).Select(pt => pt * 2.54 / 72).ToArray();
    }

    /// <summary>
    /// El ancho en proporción a los pesos, sin dejar columna más angosta que su mínimo: lo que le falta
    /// a una lo ceden las demás de lo que les sobra sobre el suyo. Si ni los mínimos caben, se encogen parejo.
    /// </summary>
    private static double[] Repartir(double[] pesos, double[] minimos, double ancho)
    {
        var suma = pesos.Sum();
        var propios = pesos.Select(p => p * ancho / suma).ToArray();
        var falta = propios.Zip(minimos, (p, m) => Math.Max(m - p, 0)).Sum();
        var sobra = propios.Zip(minimos, (p, m) => Math.Max(p - m, 0)).Sum();
        if (falta > sobra)
        {
            var sumaMinimos = minimos.Sum();
            return minimos.Select(m => m * ancho / sumaMinimos).ToArray();
        }
        return propios.Zip(minimos, (p, m) => p < m ? m : p - (p - m) * (falta == 0 ? 0 : falta / sobra)).ToArray();
    }

    /// <summary>
    /// Suma de la columna: solo las celdas con número; vacía si no hay ninguno. Una columna de
    /// dinero (alguna celda empieza con "$") va con dos decimales y "$" (salvo SinSimboloMoneda);
    /// las demás, con decimales solo si algún valor los trae.
    /// </summary>
    private static string Total(TablaPdf t, int columna)
    {
        var celdas = t.Filas.Where(f => columna < f.Count).Select(f => f[columna]).ToList();
        var numeros = celdas.Where(c => c.Numero is not null).Select(c => c.Numero!.Value).ToList();
        if (numeros.Count == 0) return "";
        var suma = numeros.Sum();
        var dinero = celdas.Any(c => (c.Texto ?? "").TrimStart('-').StartsWith('$'));
        var texto = Math.Abs(suma).ToString(dinero || numeros.Any(n => n != decimal.Truncate(n)) ? "N2" : "N0",
            CultureInfo.InvariantCulture);
        return (suma < 0 ? "-" : "") + (dinero && !t.SinSimboloMoneda ? "$" : "") + texto;
    }
}
