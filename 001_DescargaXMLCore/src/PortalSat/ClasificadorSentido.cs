using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Clasifica el sentido de la opinión a partir del estatus (`P` Positiva, `N` Negativa)
/// o, si no lo hay, del texto del valor (*"Positiva"*, *"Negativa"*).
/// </summary>
public static class ClasificadorSentido
{
    /// <summary>
    /// A P or N status, trimmed and in any case, wins over the value; the value matches by prefix,
    /// so "Negativo" also counts.
    /// </summary>
    public static SentidoOpinion Clasificar(string? estatus, string? valor)
    {
        switch (estatus?.Trim().ToUpperInvariant())
        {
            case "P": return SentidoOpinion.Positiva;
            case "N": return SentidoOpinion.Negativa;
        }
        var v = SinAcentos(valor ?? "").Trim().ToLowerInvariant();
        if (v.StartsWith("positiv")) return SentidoOpinion.Positiva;
        if (v.StartsWith("negativ")) return SentidoOpinion.Negativa;
        return SentidoOpinion.Otra;
    }

    /// <summary>
    /// Decomposes, drops combining marks and recomposes, so "Opinión" compares as "Opinion".
    /// </summary>
    private static string SinAcentos(string texto)
    {
        var sb = new System.Text.StringBuilder();
        var d = texto.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var c in d)
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}
