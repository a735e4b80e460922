using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>Descarga de la Opinión de Cumplimiento (IMSS) desde el Buzón IMSS, en Playwright.</summary>
internal static class FlujoOpinionImss
{
    private const string UrlLogin = "https://buzon.imss.gob.mx/buzonimss/login";
    private const string UrlConsulta = "https://buzon.imss.gob.mx/buzonimss/opinionCumplimiento/consultaMiOpinion";

    internal const string UrlLogout = "https://buzon.imss.gob.mx/buzonimss/logout";
    private const string FragmentoWidget = "/firmaElectronicaWeb/widget/chfecyn";
    private const string FragmentoInicio = "/buzonimss/imss";
    private const string FragmentoDescarga = "/buzonimss/descargarCartaOpinionCumplimientoTitular";

    /// <summary>
    /// Up to 90 seconds, polled every 500 ms, for the e.firma widget frame to appear.
    /// </summary>
    private const int EsperaMs = 90000;

    private const int EsperaPdfMs = 120000;
    private const int GraciaNoPdfMs = 5000;

    private static async Task<string?> TextoAlertaAsync(IPage pagina)
    {
        try
        {
            // Only error boxes inside #resultado count. Empty text returns null so callers can
            // tell "no alert" from an alert.
            var cajas = await pagina.Locator("#resultado .alert-danger").AllInnerTextsAsync();
            string texto = TextoVisible(string.Join(" ", cajas));
            return texto.Length == 0 ? null : texto;
        }
        catch (PlaywrightException) { return null; }
    }

    private static async Task<string> TextoResultadoAsync(IPage pagina)
    {
        try
        {
            var cajas = await pagina.Locator("#resultado").AllInnerTextsAsync();
            return TextoVisible(string.Join(" ", cajas));
        }
        catch (PlaywrightException) { return ""; }
    }

    /// <summary>El marco del Widget de e.firma. Se busca en todas las páginas del
    /// contexto. Devuelve null si no se abre.</summary>
    private static async Task<IFrame?> EsperarMarcoAsync(IBrowserContext contexto, CancellationToken ct)
    {
        // Deadline-based poll. A timeout returns null, but cancellation throws.
        var limite = DateTime.UtcNow.AddMilliseconds(EsperaMs);
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            // Snapshot the frames because pages and frames can open or close between awaits. A
            // frame that detaches mid-check is skipped.
            foreach (var marco in contexto.Pages.SelectMany(p => p.Frames).ToList())
            {
                try
                {
                    // No sólo la URL: también debe existir el campo del certificado.
                    if (marco.Url.Contains(FragmentoWidget, StringComparison.OrdinalIgnoreCase) &&
                        await marco.Locator("#inputCertificado").CountAsync() > 0)
                        return marco;
                }
                catch (PlaywrightException) { }
            }
            await Task.Delay(500, ct);
        }
        return null;
    }

    /// <summary>Sondeo de solo lectura: busca el selector en todos los marcos de todas
    /// las páginas.</summary>
    private static async Task<bool> ExisteEnAlgunMarcoAsync(IBrowserContext contexto, string selector)
    {
        foreach (var marco in contexto.Pages.SelectMany(p => p.Frames).ToList())
        {
            try
            {
                if (await marco.Locator(selector).CountAsync() > 0) return true;
            }
            catch (PlaywrightException) { }
        }
        return false;
    }

    /// <summary>Detecta si alguna ventana del portal pide activar los medios de contacto
    /// del buzón.</summary>
    private static async Task<bool> PideActivacionAsync(IBrowserContext contexto)
    {
        // Texto completo de la ventana y comparación sin acentos.
        foreach (var marco in contexto.Pages.SelectMany(p => p.Frames).ToList())
        {
            // Widget and login frames are never checked, so dialogs there never count as an
            // activation prompt.
            if (marco.Url.Contains(FragmentoWidget, StringComparison.OrdinalIgnoreCase)) continue;
            if (marco.Url.Contains("/buzonimss/login", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var cajas = await marco.Locator(".modal:visible, [role=dialog]:visible").AllInnerTextsAsync();
                // Lowercase first, then strip acute accents, so "Activación del Buzón" becomes
                // "activacion del buzon" and matches the list.
                string texto = string.Join(" ", cajas).ToLowerInvariant()
                    .Replace('á', 'a').Replace('é', 'e').Replace('í', 'i').Replace('ó', 'o').Replace('ú', 'u');
                if (PalabrasActivacion.Any(texto.Contains)) return true;
            }
            catch (PlaywrightException) { }
        }
        return false;
    }

    /// <summary>
    /// Phrases must be lowercase and unaccented, since they are matched as substrings of the
    /// normalized dialog text.
    /// </summary>
    private static readonly string[] PalabrasActivacion = [
        "medios de contacto", "activar buzon", "activar su buzon", "activacion del buzon",
        "activacion buzon imss", "activa tu buzon", "codigo de verificacion", "validar celular",
        "validar su celular", "codigo sms", "habilite el buzon", "terminos y condiciones"];

    private static string TextoDelPdf(byte[] pdf)
    {
        try
        {
            // Any extraction failure yields an empty string instead of an exception.
            return string.Join(" ", Core.Declaraciones.ExtractorPalabrasPdf.Extraer(pdf)
                .Select(p => p.Texto));
        }
        catch { return ""; }
    }

    private static string TextoVisible(string html)
    {
        // Tags are stripped before decoding, so encoded "&lt;b&gt;" survives as text.
        // "<b>Sin&nbsp;adeudo</b>" ends as "Sin adeudo".
        string limpio = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ");
        limpio = System.Net.WebUtility.HtmlDecode(limpio);
        return System.Text.RegularExpressions.Regex.Replace(limpio, "\\s+", " ").Trim();
    }

    /// <summary>
    /// Case-insensitive substring match, so it also matches when the fragment appears in a query
    /// string.
    /// </summary>
    internal static bool EsPeticionDeDescarga(string url) =>
        url.Contains(FragmentoDescarga, StringComparison.OrdinalIgnoreCase);
}
