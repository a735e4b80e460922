namespace DescargaXML.PortalSat;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Veto de los textos que contienen palabras de acciones prohibidas (aceptar, firmar, enviar…),
/// comparadas en minúsculas y sin acentos.
/// </summary>
internal static class VetoBuzonImss
{
    /// <summary>Indica si el texto contiene alguna palabra prohibida.</summary>
    public static bool Vetado(string? texto)
    {
        // Null, empty or whitespace text is never vetoed.
        if (string.IsNullOrWhiteSpace(texto)) return false;
        // Matching is by whole word after accents are removed and text is lowercased. "Aceptación"
        // matches as "aceptacion", but "firmas" does not match "firma". Any other character acts
        // as a separator.
        var palabras = Regex.Split(SinAcentos(texto).ToLowerInvariant(), @"[^a-z0-9]+");
        return palabras.Any(p => p.Length > 0 && Prohibidas.Contains(p));
    }

    private static string SinAcentos(string texto)
    {
        var sb = new StringBuilder();
        // FormD splits letters from their combining marks so the marks can be dropped, turning "í"
        // into "i" and "ñ" into "n".
        foreach (var c in texto.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Las palabras prohibidas, en minúsculas y sin acentos.</summary>
    private static readonly HashSet<string> Prohibidas = new(StringComparer.Ordinal)
    {
        "aceptar", "acepto", "aceptacion", "activar", "activacion", "desactivar", "firmar",
        "firma", "firmado", "eliminar", "borrar", "reexpedicion", "reexpedir", "notificacion",
        "notificaciones", "registrar", "registro", "rechazar", "enviar", "presentar", "pagar",
        "cancelar", "modificar", "guardar", "si", "suscribir", "declarar", "generar", "linea"
    };
}
