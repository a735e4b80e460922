using UglyToad.PdfPig;

namespace DescargaXML.Core.Declaraciones;

/// <summary>Una palabra del PDF con su posición y su página.</summary>
public sealed record PalabraPdf(string Texto, double X, double Y, int Pagina);

/// <summary>Extrae las palabras de un PDF con PdfPig para anclar la lectura del acuse.</summary>
public static class ExtractorPalabrasPdf
{
    /// <summary>Devuelve todas las palabras del PDF, página por página.</summary>
    public static IReadOnlyList<PalabraPdf> Extraer(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        var todas = new List<PalabraPdf>();
        foreach (var pagina in doc.GetPages())
            foreach (var palabra in pagina.GetWords())
                // GetWords() entrega coordenadas PDF nativas (origen abajo-izquierda, Y hacia arriba);
                // la Y se convierte para medirse de arriba hacia abajo.
                todas.Add(new PalabraPdf(palabra.Text, palabra.BoundingBox.Left, pagina.Height - palabra.BoundingBox.Top, pagina.Number));
        return todas;
    }
}

/// <summary>
/// Lee del acuse de una declaración del SAT el importe total a pagar.
/// </summary>
public static class LectorAcuseDeclaracion
{
    /// <summary>Distancia vertical (en puntos) máxima para considerar que dos palabras están en el mismo renglón.</summary>
    private const double ToleranciaLinea = 3.0;

    /// <summary>
    /// The value may sit up to 12 points above or below "total", which is looser than the 3-point
    /// same-line rule.
    /// </summary>
    private const double ToleranciaFila = 12.0;

    /// <summary>
    /// Busca la palabra "Importe", la palabra "total" a su derecha en el mismo renglón y el valor "$x"
    /// más cercano a la derecha de ésta, en la misma página.
    /// </summary>
    public static decimal? ImporteTotalAPagar(byte[] pdf) => ImporteTotalAPagar(ExtractorPalabrasPdf.Extraer(pdf));

    public static decimal? ImporteTotalAPagar(IReadOnlyList<PalabraPdf> palabras)
    {
        // Each "Importe" is tried in reading order, and the first that leads to a parseable value
        // wins.
        foreach (var palabraEtiqueta in palabras.Where(p => p.Texto.Equals("Importe", StringComparison.OrdinalIgnoreCase)))
        {
            var total = palabras
                .Where(p => p.Pagina == palabraEtiqueta.Pagina
                    && p.Texto.Equals("total", StringComparison.OrdinalIgnoreCase)
                    && p.X > palabraEtiqueta.X
                    && Math.Abs(p.Y - palabraEtiqueta.Y) <= ToleranciaLinea)
                .OrderBy(p => p.X)
                .FirstOrDefault();
            if (total is null) continue;
            var valor = palabras
                .Where(p => p.Pagina == total.Pagina && p.Texto.StartsWith('$') && p.X > total.X && Math.Abs(p.Y - total.Y) <= ToleranciaFila)
                .OrderBy(p => Math.Abs(p.X - total.X) + Math.Abs(p.Y - total.Y))
                .FirstOrDefault();
            if (valor is null) continue;
            // A bare "$" word means the amount is the next word to its right on the same line.
            var crudo = valor.Texto.Length > 1 ? valor.Texto[1..]
                        : palabras.Where(p => p.Pagina == valor.Pagina && p.X > valor.X && Math.Abs(p.Y - valor.Y) <= ToleranciaLinea).OrderBy(p => p.X).FirstOrDefault()?.Texto ?? "";
            // Commas are dropped as thousands separators, so "$1,234.50" gives 1234.50. A sign or
            // other symbol makes parsing fail, and the next "Importe" is tried.
            if (decimal.TryParse(crudo.Replace(",", ""), System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var imp))
                return imp;
        }
        // Null when no label chain yields a parseable amount.
        return null;
    }
}
