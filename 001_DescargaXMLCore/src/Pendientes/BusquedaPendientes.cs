/*
 * Normalizes a search text and checks whether a pending card matches it. Each space-separated word
 * must appear in at least one of the card's shown fields, ignoring case and accents under es-MX
 * rules.
 */
using System.Globalization;

namespace DescargaXML.Core.Pendientes;

public static class BusquedaPendientes
{
    public const int LongitudMaxima = 100;
    public const string SinResponsable = "Sin responsable";

    public static string? Normalizar(string? texto)
    {
        var limpia = texto?.Trim();
        if (string.IsNullOrEmpty(limpia)) return null;

        // Text over 100 characters is cut and trimmed again, so a cut right after a space leaves
        // no trailing blank.
        if (limpia.Length > LongitudMaxima)
            limpia = limpia[..LongitudMaxima].Trim();

        return limpia.Length == 0 ? null : limpia;
    }

    public static bool Coincide(TarjetaPendiente t, string texto)
    {
        // A blank responsible person is searched as the label "Sin responsable", so that label can
        // be found.
        var campos = new[]
        {
            t.RazonSocial,
            t.Rfc,
            NombresPendiente.Tipo(t.Tipo),
            t.Titulo ?? "",
            t.Motivo,
            string.IsNullOrWhiteSpace(t.Responsable) ? SinResponsable : t.Responsable,
            NombresPendiente.Periodo(t.Ejercicio, t.Periodo)
        };

        // Words are combined with AND and fields with OR: in "juan marzo", each word may match a
        // different field. A text with no words matches every card.
        foreach (var palabra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!campos.Any(c => Contiene(c, palabra)))
                return false;

        return true;
    }

    private static bool Contiene(string campo, string palabra)
        => Comparar.IndexOf(campo, palabra,
               CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    private static readonly CompareInfo Comparar = CultureInfo.GetCultureInfo("es-MX").CompareInfo;
}
