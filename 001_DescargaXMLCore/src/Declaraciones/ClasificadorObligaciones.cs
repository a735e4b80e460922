using DescargaXML.Core.Dominio;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DescargaXML.Core.Declaraciones;

/// <summary>Decide si una fila de un reporte del SAT es de verdad una declaración y a qué familia pertenece.
///
/// El mismo criterio debe vivir en un solo lugar, porque dos copias pueden divergir sin que nada falle.<br />
/// Sin este criterio, un cajón que recibe carátulas completas las toma por declaraciones.</summary>
public static class ClasificadorObligaciones
{
    /// <summary>La familia de una fila del reporte, o <c>null</c> si la fila no es una declaración.
    ///
    /// El reporte de obligaciones mezcla dos cosas: declaraciones y carátulas. Una carátula no es una
    /// declaración.</summary>
    public static FamiliaDeclaracion? Clasificar(string descripcion)
    {
        var t = Normalizar(descripcion);

        // Checked first and with Contains, so a row that mentions provider VAT anywhere in its
        // text is DIOT, whatever it starts with.
        if (t.Contains("proveedores de iva")) return FamiliaDeclaracion.Diot;
        // Matched as a prefix, so text that only mentions the annual return further along is not
        // counted as one.
        if (t.StartsWith("declaracion anual de isr")) return FamiliaDeclaracion.Anual;
        if (t.StartsWith("pago definitivo mensual") || t.StartsWith("pago provisional mensual"))
            return FamiliaDeclaracion.Mensual;

        // El SAT no siempre nombra la cosa: hay pagos mensuales que llegan como «entero …».
        if (t.StartsWith("entero") && t.Contains("mensual")) return FamiliaDeclaracion.Mensual;

        // Carátulas, other unmatched text and an empty description all end here as not a
        // declaration.
        return null;
    }

    private static string Normalizar(string texto)
    {
        // El SAT cambia de acento entre reportes («DECLARACIÓN…» y «DECLARACION…» para la misma obligación).
        var sb = new StringBuilder();
        // FormD splits «Ó» into «O» plus a combining accent, and the accent is dropped.
        foreach (var c in texto.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Example: "  DECLARACIÓN   ANUAL de ISR " becomes "declaracion anual de isr".
        return Regex.Replace(sb.ToString().ToLowerInvariant(), @"\s+", " ").Trim();
    }
}

/// <summary>Una obligación vigente del patrón: lo que el reporte de Obligaciones dice que existe, con su inicio.</summary>
public sealed record ObligacionVigente(FamiliaDeclaracion Familia, DateOnly? FechaInicio, string Descripcion);
