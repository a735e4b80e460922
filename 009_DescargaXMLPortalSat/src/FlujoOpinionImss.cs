/*
 * Uses Playwright to sign in to the IMSS buzón with e.firma, open the compliance opinion query,
 * and turn the download response into a ResultadoOpinionImss. A listener on the browser context is
 * registered before the first navigation. It stores the status and body of the first response
 * whose URL contains the download fragment. The steps then poll in 500 ms rounds: find the Widget
 * frame, hand it to the caller's iniciarSesion, wait for a page back on the buzón, then click
 * «Descargar» until the listener fires or a result message appears. Failures return Fallo with the
 * step number. Texts built from portal content pass through SanearYRecortar with the password, and
 * an activation dialog ends the flow with buzonSinActivar.
 */
using DescargaXML.Core.PortalSat;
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
    /// Time allowed for the e.firma Widget frame to appear; 90000 ms shows in messages as "90 s".
    /// </summary>
    private const int EsperaMs = 90000;

    /// <summary>
    /// Overall time allowed, after the query opens, for the download response to arrive.
    /// </summary>
    private const int EsperaPdfMs = 120000;
    /// <summary>
    /// Time given, after a new text appears in the result area, for the download response to still
    /// arrive.
    /// </summary>
    private const int GraciaNoPdfMs = 5000;

    /// <summary>
    /// Entra al Buzón IMSS con la e.firma (en el Widget, con <paramref name="iniciarSesion"/>), abre la
    /// consulta de la opinión y lee la respuesta de su descarga. Pasos: 1 la entrada y el Widget, 4 el
    /// regreso al buzón, 5 la consulta y la descarga.
    /// </summary>
    public static async Task<ResultadoOpinionImss> EjecutarAsync(IBrowserContext contexto, IPage pagina,
        string password, Func<IFrame, Task> iniciarSesion, Action<int> fijarPaso, int esperaRegresoMs, CancellationToken ct)
    {
        // Se escucha antes de navegar; vale la primera respuesta de la descarga, con su estado.
        var respuesta = new TaskCompletionSource<(int Estado, string Cuerpo)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Because it is attached to the context, the handler sees responses from every page,
        // including popups. If reading the body throws, the task stays pending and a later
        // matching response can still complete it.
        contexto.Response += async (_, r) =>
        {
            try
            {
                if (respuesta.Task.IsCompleted || !EsPeticionDeDescarga(r.Url)) return;
                respuesta.TrySetResult((r.Status, await r.TextAsync()));
            }
            catch { /* la página pudo cerrarse */ }
        };

        fijarPaso(1);
        await pagina.GotoAsync(UrlLogin, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        // Returns null after EsperaMs without the frame, which ends the flow at step 1.
        var marco = await EsperarMarcoAsync(contexto, ct);
        if (marco is null)
            return ResultadoOpinionImss.Fallo(1, $"No se abrió el Widget de e.firma del Buzón IMSS en {EsperaMs / 1000} s.");

        await iniciarSesion(marco);

        fijarPaso(4);
        var limite = DateTime.UtcNow.AddMilliseconds(esperaRegresoMs);
        IPage? inicio = null;
        while (inicio is null && DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            // Success is any open page in the context whose URL contains /buzonimss/imss, not only
            // the original tab.
            inicio = contexto.Pages.FirstOrDefault(p => !p.IsClosed && p.Url.Contains(FragmentoInicio, StringComparison.OrdinalIgnoreCase));
            if (inicio is not null) break;
            // An error alert on the login page ends the wait at once instead of waiting out
            // esperaRegresoMs.
            var alerta = await TextoAlertaAsync(pagina);
            if (alerta is not null)
                return ResultadoOpinionImss.Fallo(4, ClientePortalSat.SanearYRecortar("El Buzón IMSS rechazó la e.firma: " + alerta, password));
            if (await PideActivacionAsync(contexto))
                return ResultadoOpinionImss.Fallo(4, "El Buzón IMSS pide activar el buzón o sus medios de contacto.", buzonSinActivar: true);
            await Task.Delay(500, ct);
        }
        if (inicio is null)
        {
            var causa = await ClientePortalSat.TextosDeErrorAsync(contexto);
            // Integer division: esperaRegresoMs 60000 gives "60 s", and 1500 gives "1 s".
            var mensaje = $"No se regresó al Buzón IMSS en {esperaRegresoMs / 1000} s (¿e.firma rechazada?).";
            if (causa.Length > 0) mensaje += " Mensaje del IMSS: " + causa;
            return ResultadoOpinionImss.Fallo(4, ClientePortalSat.SanearYRecortar(mensaje, password));
        }

        fijarPaso(5);
        // A load timeout here is tolerated; the flow continues with whatever has loaded.
        try { await inicio.WaitForLoadStateAsync(LoadState.Load, new() { Timeout = 20_000 }); }
        catch (TimeoutException) { }
        if (await PideActivacionAsync(contexto))
            return ResultadoOpinionImss.Fallo(5, "El Buzón IMSS pide activar el buzón o sus medios de contacto.", buzonSinActivar: true);

        await inicio.GotoAsync(UrlConsulta, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
        try { await inicio.WaitForLoadStateAsync(LoadState.Load, new() { Timeout = 20_000 }); }
        catch (TimeoutException) { }

        // La carta se pide con el «Descargar» de la consulta, nunca con un control vetado.
        var limitePdf = DateTime.UtcNow.AddMilliseconds(EsperaPdfMs);
        DateTime? finGracia = null;
        string? sinPdf = null;
        var textoPrevio = "";
        var pulsado = false;
        // The loop ends when the download response arrives, when limitePdf passes, or when the
        // grace period after a new result text expires.
        while (!respuesta.Task.IsCompleted && DateTime.UtcNow < limitePdf)
        {
            ct.ThrowIfCancellationRequested();
            if (await PideActivacionAsync(contexto))
                return ResultadoOpinionImss.Fallo(5, "El Buzón IMSS pide activar el buzón o sus medios de contacto.", buzonSinActivar: true);
            if (!pulsado)
            {
                // The result text is recorded before each click attempt, so text that was already
                // on the page is not taken as a reply. Clicking is retried each round until a
                // control is actually pressed.
                textoPrevio = await TextoResultadoAsync(inicio);
                pulsado = await PulsarDescargarAsync(inicio);
            }
            // Un texto nuevo en el resultado sin la respuesta de la descarga: se da una gracia y se falla con él.
            var texto = await TextoAlertaAsync(inicio) ?? await TextoResultadoAsync(inicio);
            // Only the first new text starts the grace period, and later changes don't extend it.
            // A text seen at t=10 s sets finGracia to 15 s; a response before then still wins.
            if (texto.Length > 0 && texto != textoPrevio && finGracia is null)
            {
                sinPdf = texto;
                finGracia = DateTime.UtcNow.AddMilliseconds(GraciaNoPdfMs);
            }
            if (finGracia is { } fin && DateTime.UtcNow > fin) break;
            // Wakes as soon as the response arrives instead of waiting the full 500 ms.
            await Task.WhenAny(respuesta.Task, Task.Delay(500, ct));
        }
        // Completion is checked again here, so a response that landed during the grace period
        // still counts as a success.
        if (!respuesta.Task.IsCompleted)
        {
            var mensaje = sinPdf is not null
                ? "El Buzón IMSS no entregó la opinión: " + sinPdf
                : $"El Buzón IMSS no entregó la opinión en {EsperaPdfMs / 1000} s.";
            return ResultadoOpinionImss.Fallo(5, ClientePortalSat.SanearYRecortar(mensaje, password));
        }

        // The task is already complete here, so Result returns without waiting.
        var (estado, cuerpo) = respuesta.Task.Result;
        // The HTTP status is not checked itself; the body decides, and estado only appears in the
        // fallback message.
        var leida = LectorRespuestaOpinionImss.Leer(cuerpo);
        if (leida.Pdf is null)
            return ResultadoOpinionImss.Fallo(5, ClientePortalSat.SanearYRecortar(
                leida.Mensaje ?? $"El Buzón IMSS respondió {estado} sin una respuesta legible.", password));
        fijarPaso(6);
        // If text extraction fails, the PDF is still returned with an empty text.
        return ResultadoOpinionImss.Ok(leida.Pdf, TextoDelPdf(leida.Pdf));
    }

    /// <summary>
    /// Pulsa el primer control visible que diga «Descargar» y no traiga una palabra vetada. Devuelve si
    /// lo pulsó.
    /// </summary>
    private static async Task<bool> PulsarDescargarAsync(IPage pagina)
    {
        try
        {
            // The regex matches "descargar" anywhere in the text, case-insensitive, so "Descargar
            // PDF" also qualifies.
            var controles = pagina.Locator("button:visible, a:visible, input[type=button]:visible, input[type=submit]:visible")
                .Filter(new LocatorFilterOptions { HasTextRegex = new System.Text.RegularExpressions.Regex("descargar", System.Text.RegularExpressions.RegexOptions.IgnoreCase) });
            var total = await controles.CountAsync();
            for (var i = 0; i < total; i++)
            {
                var control = controles.Nth(i);
                var texto = await control.InnerTextAsync(new LocatorInnerTextOptions { Timeout = 3_000 });
                // A vetoed control is skipped and the next candidate is tried.
                if (VetoBuzonImss.Vetado(texto)) continue;
                await control.ClickAsync(new LocatorClickOptions { Timeout = 10_000 });
                return true;
            }
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException) { }
        // Returns false on Playwright errors or timeouts; the caller retries on its next round.
        return false;
    }

    private static async Task<string?> TextoAlertaAsync(IPage pagina)
    {
        try
        {
            // Only .alert-danger boxes inside #resultado count as alerts; an empty join returns
            // null.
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
        var limite = DateTime.UtcNow.AddMilliseconds(EsperaMs);
        while (DateTime.UtcNow < limite)
        {
            ct.ThrowIfCancellationRequested();
            // The frames are copied to a list first, because pages and frames can change during
            // the awaits.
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
            // The cancellation token also interrupts this delay.
            await Task.Delay(500, ct);
        }
        return null;
    }

    /// <summary>Sondeo de solo lectura: busca el selector en todos los marcos de todas
    /// las páginas.</summary>
    private static async Task<bool> ExisteEnAlgunMarcoAsync(IBrowserContext contexto, string selector)
    {
        // Returns true on the first frame that has a match; frames that throw are skipped.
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
            // The Widget and login frames are skipped, so their own dialogs do not count as
            // activation requests.
            if (marco.Url.Contains(FragmentoWidget, StringComparison.OrdinalIgnoreCase)) continue;
            if (marco.Url.Contains("/buzonimss/login", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var cajas = await marco.Locator(".modal:visible, [role=dialog]:visible").AllInnerTextsAsync();
                // The text is lowercased before the vowels are replaced, so "Activación del Buzón"
                // becomes "activacion del buzon" and matches.
                string texto = string.Join(" ", cajas).ToLowerInvariant()
                    .Replace('á', 'a').Replace('é', 'e').Replace('í', 'i').Replace('ó', 'o').Replace('ú', 'u');
                if (PalabrasActivacion.Any(texto.Contains)) return true;
            }
            catch (PlaywrightException) { }
        }
        return false;
    }

    /// <summary>
    /// These phrases are matched as substrings of the normalized text, so they must be written in
    /// lowercase and without accents.
    /// </summary>
    private static readonly string[] PalabrasActivacion = [
        "medios de contacto", "activar buzon", "activar su buzon", "activacion del buzon",
        "activacion buzon imss", "activa tu buzon", "codigo de verificacion", "validar celular",
        "validar su celular", "codigo sms", "habilite el buzon", "terminos y condiciones"];

    private static string TextoDelPdf(byte[] pdf)
    {
        try
        {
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
        // Runs of whitespace collapse to a single space, so "a \n  b" becomes "a b".
        return System.Text.RegularExpressions.Regex.Replace(limpio, "\\s+", " ").Trim();
    }

    /// <summary>
    /// This is a case-insensitive substring test, so URLs with query strings after the fragment
    /// also match.
    /// </summary>
    internal static bool EsPeticionDeDescarga(string url) =>
        url.Contains(FragmentoDescarga, StringComparison.OrdinalIgnoreCase);
}
