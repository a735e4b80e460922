/*
 * Closes the Electronic Accounting portal session by finding an open page on the consultation
 * host, reading the URL held in its #hfUrl field and navigating there. Every outcome comes back as
 * a status string, not an exception.
 */
using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// Cierre de la sesión del portal de Contabilidad Electrónica.
/// </summary>
internal static class CierreSesionContabilidad
{
    public static async Task<string> IntentarAsync(
        IBrowserContext contexto, string? password = null)
    {
        try
        {
            using var tope = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                // The 15-second token bounds the whole attempt, and WaitAsync stops waiting even
                // if the Playwright calls inside ignore the token.
                return await HacerAsync(contexto, tope.Token).WaitAsync(tope.Token);
            }
            catch (OperationCanceledException)
            {
                return "error: tardó más de 15 s";
            }
        }
        catch (Exception ex)
        {
            // Other failures report their message after SanearYRecortar, which receives the
            // password.
            return "error: " + ClientePortalSat.SanearYRecortar(ex.Message, password);
        }
    }

    private static async Task<string> HacerAsync(IBrowserContext contexto, CancellationToken ct)
    {
        var pagina = contexto.Pages
            .FirstOrDefault(p => FlujoContabilidadElectronica.EsHostConsulta(p.Url));
        if (pagina is null) return "no se encontró";

        var url = await pagina.Locator("#hfUrl")
            .GetAttributeAsync("value", new() { Timeout = 5_000 });
        // A missing or blank value gets the same result as a missing page.
        if (string.IsNullOrWhiteSpace(url)) return "no se encontró";

        ct.ThrowIfCancellationRequested();
        await pagina.GotoAsync(url, new()
        {
            WaitUntil = WaitUntilState.DOMContentLoaded,
            Timeout = 12_000
        });

        return "OK";
    }
}
