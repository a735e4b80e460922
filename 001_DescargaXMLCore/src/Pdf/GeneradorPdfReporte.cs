using System.Globalization;
using DescargaXML.Core.Pdf.Cfdi;
using MigraDocCore.DocumentObjectModel;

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
        var pesos = t.AnchosRelativos is { Count: > 0 } a && a.Count == columnas
            ? a.ToArray()
            : Enumerable.Repeat(1.0, columnas).ToArray();
        // Sin rellenar, los anchos van en centímetros; la hoja se acuesta si no caben de pie.
        var horizontal = !t.RellenarAnchoUtil && pesos.Sum() > AnchoCartaCm - 2 * MargenCm;
        var util = (horizontal ? AltoCartaCm : AnchoCartaCm) - 2 * MargenCm;
        var anchos = t.RellenarAnchoUtil
            ? pesos.Select(p => p * util / pesos.Sum()).ToArray()
            : pesos;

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

        if (t.Totalizable && t.Filas.Count > 0)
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
