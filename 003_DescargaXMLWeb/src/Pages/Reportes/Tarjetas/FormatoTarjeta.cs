namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

/// <summary>
/// Formateadores compartidos por las tres tarjetas de resumen, para que las cifras se lean igual
/// en todas partes: importes con dos decimales y separador de miles, conteos completos.
/// </summary>
public static class FormatoTarjeta
{
    /// <summary>Importe con dos decimales y separador de miles: 1234.5 → 1,234.50.</summary>
    public static string Pesos(decimal v) => "$" + v.ToString("N2");

    /// <summary>Conteo con separador de miles: 1234 → 1,234.</summary>
    public static string N(int v) => v.ToString("N0");

    /// <summary>Porcentaje entero de parte sobre total; "—" si el total no es positivo.</summary>
    public static string Porcentaje(int parte, int total)
        => total > 0 ? $"{(parte * 100) / total}%" : "—";

    /// <summary>
    /// Reparte una lista de (moneda, importe) en la tarjeta: la moneda MXN, o sin moneda, va
    /// primero; las demás siguen en orden alfabético. Si la lista llega vacía, da una cifra en
    /// cero en moneda MXN: la tarjeta siempre muestra la suya.
    /// </summary>
    public static IReadOnlyList<CifraTarjeta> PorMoneda(IEnumerable<(string Moneda, decimal Importe)> importes)
    {
        // Blank or missing currency joins MXN, and codes are trimmed and upper-cased, so " usd"
        // and "USD" add into one figure. The ordinal tie-break keeps the order independent of
        // culture.
        var grupos = importes
            .GroupBy(i => string.IsNullOrWhiteSpace(i.Moneda) ? "MXN" : i.Moneda.Trim().ToUpperInvariant())
            .Select(g => (Moneda: g.Key, Total: g.Sum(x => x.Importe)))
            .OrderBy(g => g.Moneda == "MXN" ? 0 : 1)
            .ThenBy(g => g.Moneda, StringComparer.Ordinal)
            .ToList();

        // An empty input still yields one zero amount labelled MXN, so the card never renders
        // without a figure.
        if (grupos.Count == 0)
            grupos.Add(("MXN", 0m));

        return grupos.Select(g => new CifraTarjeta(Pesos(g.Total), g.Moneda)).ToList();
    }
}
