using System.Globalization;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Lee la tabla de obligaciones fiscales (apartado II) de la constancia del SAT
/// (Acuse de inscripción RFC).
/// El PDF no incluye la clave de la obligación, así que ésta se deduce de la
/// descripción con <see cref="ClasificadorObligaciones"/>.
/// </summary>
public static class LectorObligacionesConstancia
{
    /// <summary>
    /// Maximum vertical gap, in PDF units, between a word and the first word of a line for both to
    /// belong to that line.
    /// </summary>
    private const double ToleranciaLinea = 3.0;
    private static readonly HashSet<string> Iniciales = new(StringComparer.Ordinal)
        { "Pago", "Entero", "Declaración", "Declaracion", "Ajuste" };
    private static readonly Regex Fecha = new(@"^\d{2}/\d{2}/\d{4}$");

    public static IReadOnlyList<ObligacionLeida> LeerPdf(byte[] pdf)
        => Leer(ExtractorPalabrasPdf.Extraer(pdf));

    public static IReadOnlyList<ObligacionLeida> Leer(IReadOnlyList<PalabraPdf> palabras)
    {
        var lineas = Lineas(palabras);

        int bloque = lineas.FindIndex(l => l.Any(p => p.Texto == "Obligaciones:"));
        if (bloque < 0) return Array.Empty<ObligacionLeida>();

        int encabezado = lineas.FindIndex(bloque + 1, EsEncabezado);
        if (encabezado < 0) return Array.Empty<ObligacionLeida>();

        var encabezadoLinea = lineas[encabezado];
        // The header has two words starting with "Descripci". The first heads the description
        // column and the second heads the due-date column. The two "Fecha" words head the start
        // and end date columns.
        var xDescripcion = encabezadoLinea.Where(p => p.Texto.StartsWith("Descripci")).OrderBy(p => p.X).ToList();
        var xFecha = encabezadoLinea.Where(p => p.Texto == "Fecha").OrderBy(p => p.X).ToList();
        if (xDescripcion.Count < 2 || xFecha.Count < 2) return Array.Empty<ObligacionLeida>();

        // The due-date header X is only a fallback border. For example, if rows have leftmost
        // due-date words at 301.2, 300.8 and 305, these round to 301, 301 and 305, so 301 becomes
        // the border.
        double xEncabezadoVencimiento = xDescripcion[1].X;
        double xInicio = xFecha[0].X;
        double xFin = xFecha[1].X;

        // Filas de datos hasta el siguiente bloque.
        var filas = new List<List<PalabraPdf>>();
        foreach (var linea in lineas.Skip(encabezado + 1))
        {
            string texto = string.Join(" ", linea.Select(p => p.Texto));
            // The table ends at the next section or at the page footer. A page number or a
            // repeated header after a page break is skipped, so rows continue across pages.
            if (texto.StartsWith("Sus datos personales")) break;
            if (texto.Contains("Cadena")) break;                       // pie de página
            if (texto.StartsWith("Página") || EsEncabezado(linea)) continue; // repaginación
            filas.Add(linea);
        }

        // Borde izquierdo de la columna de vencimiento: en cada fila se toma la
        // palabra más a la izquierda entre el encabezado de vencimiento (con
        // margen) y la columna de inicio. De esas X, se usa la que comparten más
        // filas (a igualdad, la mayor); si ninguna se repite, la del encabezado.
        double xBordeVencimiento = filas
            .Select(l => l.Where(p => p.X >= xEncabezadoVencimiento - 40 && p.X < xInicio - 5)
                  .Select(p => (double?)p.X).Min())
            .Where(x => x.HasValue)
            .Select(x => Math.Round(x!.Value))
            .GroupBy(x => x)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key)
            .Select(g => (double?)g.Min())
            .FirstOrDefault()
            ?? xEncabezadoVencimiento;

        // La descripción sale de todas las palabras a la izquierda de ese borde.
        var caracteristicas = new List<string>();
        var fechasInicio = new List<DateOnly>();
        foreach (var linea in filas)
        {
            foreach (var p in linea)
            {
                // Words left of the border, less 1 unit of slack, are description text. Only
                // dd/MM/yyyy words in the start column count as dates. The pattern checks shape
                // only, so an impossible date such as 31/02/2024 throws.
                if (p.X < xBordeVencimiento - 1) caracteristicas.Add(p.Texto);
                else if (p.X >= xInicio - 5 && p.X < xFin - 5 && Fecha.IsMatch(p.Texto))
                    fechasInicio.Add(DateOnly.ParseExact(p.Texto, "dd/MM/yyyy", CultureInfo.InvariantCulture));
            }
        }

        // Una obligación empieza en la palabra inicial.
        var grupos = new List<List<string>>();
        foreach (var p in caracteristicas)
        {
            // The first word always opens a group, even if it is not an initial word.
            if (grupos.Count == 0 || (Iniciales.Contains(p) && grupos[^1].Count > 0))
                grupos.Add(new List<string>());
            grupos[^1].Add(p);
        }

        // Si el número de fechas no cuadra con el de enunciados, la asignación
        // por orden sería errónea y se omite la fecha (mejor sin fecha que mal).
        bool asignarFechas = grupos.Count == fechasInicio.Count;

        return grupos.Select((s, i) =>
        {
            string caracteristicas = string.Join(" ", s);
            DateOnly? inicio = asignarFechas ? fechasInicio[i] : (DateOnly?)null;
            return new ObligacionLeida(caracteristicas, inicio,
                ClasificadorObligaciones.Clasificar(caracteristicas));
        }).ToList();
    }

    private static bool EsEncabezado(List<PalabraPdf> linea)
        => linea.Any(p => p.Texto == "Inicio") && linea.Any(p => p.Texto == "Fin")
           && linea.Any(p => p.Texto.StartsWith("Descripci"));

    /// <summary>Palabras agrupadas por línea: misma página y misma altura (tolerancia), ordenadas por posición horizontal.</summary>
    private static List<List<PalabraPdf>> Lineas(IReadOnlyList<PalabraPdf> palabras)
    {
        var lineas = new List<List<PalabraPdf>>();
        // Each word is compared with the first word of the line, not the last one added, so a slow
        // vertical drift cannot chain into a single line.
        foreach (var p in palabras.OrderBy(p => p.Pagina).ThenBy(p => p.Y).ThenBy(p => p.X))
        {
            var ultima = lineas.Count > 0 ? lineas[^1] : null;
            if (ultima != null && ultima[0].Pagina == p.Pagina && Math.Abs(ultima[0].Y - p.Y) <= ToleranciaLinea)
                ultima.Add(p);
            else
                lineas.Add(new List<PalabraPdf> { p });
        }
        foreach (var linea in lineas)
            linea.Sort((a, b) => a.X.CompareTo(b.X));
        return lineas;
    }
}
