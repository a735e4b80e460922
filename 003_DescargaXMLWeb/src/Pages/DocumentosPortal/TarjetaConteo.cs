namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Tarjetas de resumen bajo el encabezado de los tableros: el conteo y, debajo,
/// en cuántas empresas — con un enlace al detalle cuando lo hay.
/// </summary>
public static class TarjetaConteo
{
    /// <summary>
    /// "N0" uses group separators and no decimals in the current culture, e.g. 1234 → "1,234" under
    /// en-US.
    /// </summary>
    private static string N(int v) => v.ToString("N0");

    /// <summary>
    /// <paramref name="cuenta"/> es el número que se muestra y
    /// <paramref name="empresas"/> cuántas empresas distintas están detrás de ese
    /// número — si <paramref name="url"/> viene null no hay a dónde
    /// ir para ese renglón.
    /// </summary>
    public static TarjetaResumen Armar(string titulo, int cuenta, int empresas, string? url)
    {
        var detalles = new List<DetalleTarjeta>();
        // With a zero count the card shows only the figure, with no company line and no link even
        // when url is given.
        if (cuenta > 0)
        {
            detalles.Add(new DetalleTarjeta(
                $"en {N(empresas)} {(empresas == 1 ? "empresa" : "empresas")}", null));
            if (url is not null) detalles.Add(new DetalleTarjeta("Ver →", url));
        }
        return new TarjetaResumen(titulo, [new CifraTarjeta(N(cuenta), null)], detalles);
    }

    /// <summary>
    /// Tarjeta sin enlace: sólo la cifra y, si viene, un renglón de detalle.
    /// </summary>
    public static TarjetaResumen Informativa(string titulo, int cuenta, string? detalle = null)
        => new(titulo, [new CifraTarjeta(N(cuenta), null)],
            detalle is null ? [] : [new DetalleTarjeta(detalle, null)]);
}
