using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Lee la tabla de regímenes fiscales (apartado I) de la constancia del SAT
/// (Acuse de inscripción RFC).
/// El PDF solo trae la descripción del régimen, no su clave de catálogo; la
/// clave se deduce por coincidencia con el catálogo c_RegimenFiscal.
/// </summary>
public static class LectorRegimenesConstancia
{
    private const double ToleranciaLinea = 3.0;
    private static readonly Regex Fecha = new(@"^\d{2}/\d{2}/\d{4}$");

    public static IReadOnlyList<RegimenLeido> LeerPdf(byte[] pdf)
        => Leer(ExtractorPalabrasPdf.Extraer(pdf));

    public static IReadOnlyList<RegimenLeido> Leer(IReadOnlyList<PalabraPdf> palabras)
    {
        var lineas = Lineas(palabras);

        // Comparing normalized text matches "Regímenes:" with or without the accent and in any
        // letter case.
        int bloque = lineas.FindIndex(l => l.Any(p => Normalizar(p.Texto) == "regimenes:"));
        if (bloque < 0) return Array.Empty<RegimenLeido>();

        // The header is the first line after the block that holds both "Inicio" and "Fin".
        int encabezado = lineas.FindIndex(bloque + 1,
            l => l.Any(p => p.Texto == "Inicio") && l.Any(p => p.Texto == "Fin"));
        if (encabezado < 0) return Array.Empty<RegimenLeido>();

        var encabezadoLinea = lineas[encabezado];
        var fechas = encabezadoLinea.Where(p => p.Texto == "Fecha").OrderBy(p => p.X).ToList();
        if (fechas.Count < 2) return Array.Empty<RegimenLeido>();
        double xInicio = fechas[0].X;
        double xFin = fechas[1].X;

        // Cada fila empieza por la descripción y acaba con la(s) fecha(s).
        // Una descripción larga ocupa dos líneas; se unen y se completan.
        var filas = new List<(List<string> partes, DateOnly inicio, DateOnly? fin)>();
        foreach (var linea in lineas.Skip(encabezado + 1))
        {
            if (linea.Any(p => p.Texto.StartsWith("Obligaciones"))) break;
            var descripcion = linea.Where(p => p.X < xInicio - 5).Select(p => p.Texto).ToList();
            var inicioLinea = linea.FirstOrDefault(p => p.X >= xInicio - 5
                              && p.X < xFin - 5 && Fecha.IsMatch(p.Texto));
            var finLinea = linea.FirstOrDefault(p => p.X >= xFin - 5 && Fecha.IsMatch(p.Texto));
            // A line with a start date opens a row. A line without one extends the previous row's
            // description, and such lines before the first dated row are dropped. A missing end
            // date leaves FechaFin null.
            if (inicioLinea != null)
                filas.Add((descripcion, Dia(inicioLinea.Texto), finLinea != null ? Dia(finLinea.Texto) : null));
            else if (filas.Count > 0)
                filas[^1].partes.AddRange(descripcion);
        }

        return filas.Select(f =>
        {
            string descripcion = string.Join(" ", f.partes);
            return new RegimenLeido(Clave(descripcion), descripcion, f.inicio, f.fin);
        }).ToList();
    }

    /// <summary>
    /// Busca la clave del catálogo cuya descripción aparece en la del régimen.
    /// Se prefiere la descripción más larga ("Régimen de las Actividades Empresariales
    /// con ingresos a través de Plataformas Tecnológicas" antes que "... Plataformas").
    /// </summary>
    public static string Clave(string descripcion)
    {
        // Both sides are normalized. When no catalog name is contained in the text, the result is
        // an empty string.
        string texto = Normalizar(descripcion);
        return DescargaXML.Core.Cfdi.CatalogoCfdi.RegimenFiscal
            .Select(kv => (clave: kv.Key, nombre: Normalizar(kv.Value)))
            .Where(x => texto.Contains(x.nombre))
            .OrderByDescending(x => x.nombre.Length)
            .Select(x => x.clave)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// The pattern checks shape only, so an impossible date such as 31/02/2024 throws here.
    /// </summary>
    private static DateOnly Dia(string texto)
        => DateOnly.ParseExact(texto, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// FormD splits an accented letter into its base letter plus a combining mark, and the mark is
    /// dropped, so "Régimen" becomes "regimen". Runs of whitespace collapse to one space.
    /// </summary>
    private static string Normalizar(string texto)
    {
        var sb = new StringBuilder();
        foreach (char c in texto.Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>Palabras agrupadas por línea: misma página y misma altura (tolerancia).</summary>
    private static List<List<PalabraPdf>> Lineas(IReadOnlyList<PalabraPdf> palabras)
    {
        var lineas = new List<List<PalabraPdf>>();
        foreach (var p in palabras.OrderBy(p => p.Pagina).ThenBy(p => p.Y).ThenBy(p => p.X))
        {
            var ultima = lineas.Count > 0 ? lineas[^1] : null;
            if (ultima != null && ultima[0].Pagina == p.Pagina
                && Math.Abs(ultima[0].Y - p.Y) <= ToleranciaLinea)
                ultima.Add(p);
            else
                lineas.Add(new List<PalabraPdf> { p });
        }
        foreach (var linea in lineas)
            linea.Sort((a, b) => a.X.CompareTo(b.X));
        return lineas;
    }
}
