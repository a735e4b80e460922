namespace DescargaXML.PortalSat;

using Microsoft.Playwright;

/// <summary>
/// Cierre de sesión del visor antes de cerrar el contexto: navega a las URLs de cierre
/// (la de la nómina si se visitó, <see cref="CapturaVisor.VisitoNomina"/>, y la de
/// <see cref="CapturaVisor.UrlLogOut"/>).
/// Best effort: cualquier error se reporta en el resumen.
/// </summary>
internal static class CierreSesionVisor
{
    /// <summary>
    /// Techo de cada navegación; el <c>GotoAsync</c> se interrumpe al vencer el tope.
    /// </summary>
    private static readonly TimeSpan TopePaso = TimeSpan.FromSeconds(20);

    /// <returns>Resumen para el log, por ejemplo <c>logout: OK; nómina: error: tiempo de espera…</c>,
    /// o vacío cuando no hubo nada que cerrar.</returns>
    public static async Task<string> IntentarAsync(IBrowserContext contexto, CapturaVisor captura, string? password = null)
    {
        // Each closing URL adds one "label: result" entry, so when no URL applies the summary is
        // the empty string.
        var partes = new List<string>();
        try
        {
            // NavegarAsync reports its own failures, so this catch only sees errors from building
            // or enumerating the URL list, and entries already added are kept.
            foreach (var (etiqueta, url) in AyudasVisorSat.UrlsCierre(captura.VisitoNomina, captura.UrlLogOut))
                partes.Add($"{etiqueta}: {await NavegarAsync(contexto, url, password)}");
        }
        catch (Exception ex) { partes.Add($"error: {ClientePortalSat.SanearYRecortar(ex.Message, password)}"); }
        return string.Join("; ", partes);
    }

    private static async Task<string> NavegarAsync(IBrowserContext contexto, string url, string? password)
    {
        try
        {
            // Página ABIERTA, reutilizando la del contexto si hay alguna.
            var pagina = contexto.Pages.LastOrDefault(p => !p.IsClosed) ?? await contexto.NewPageAsync();
            // Not awaited yet, so the ceiling below can race it against its own timeout.
            var respuesta = pagina.GotoAsync(url, new()
            {
                WaitUntil = WaitUntilState.DOMContentLoaded,
                Timeout = (float)TimeSpan.FromSeconds(20).TotalMilliseconds
            });
            // The outer ceiling is TopePaso plus 2 s, which is 22 s, just above the 20 s given to
            // Playwright.
            try
            {
                // Techo propio por encima del de Playwright, que a veces no cumple el Timeout del
                // GotoAsync: así el close() que sigue nunca espera de más.
                var resp = await respuesta.WaitAsync(TopePaso + TimeSpan.FromSeconds(2));
                // With no response the status is null, and the error text then shows no number.
                return AyudasVisorSat.CierreOk(resp?.Status) ? "OK" : $"error: estado {resp?.Status}";
            }
            catch (TimeoutException)
            {
                // El close() va a destruir la página con la navegación todavía viva: absorber su
                // excepción en diferido para que no quede sin observar.
                _ = respuesta.ContinueWith(t => _ = t.Exception);
                return "error: tardó más de 20 s";
            }
        }
        catch (Exception ex) { return "error: " + ClientePortalSat.SanearYRecortar(ex.Message.Split('\n')[0], password); }
    }
}
