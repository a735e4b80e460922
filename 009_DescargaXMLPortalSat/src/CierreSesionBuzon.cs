using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// Cierra la sesión del buzón de forma <b>explícita</b> con un clic en el enlace «Cerrar sesión».
/// <para>
/// Nunca lanza y tiene tope de tiempo. Responde <c>"OK"</c> si pulsó el enlace y
/// <c>"no se encontró el enlace"</c> si no apareció. Ante un tope o cualquier otra falla
/// responde <c>"error: …"</c>.
/// </para>
/// </summary>
internal static class CierreSesionBuzon
{
    private static readonly TimeSpan Tope = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Abre el buzón en la última página viva del contexto (o en una nueva) y pulsa
    /// «Cerrar sesión» en el primer marco donde aparece.
    /// </summary>
    public static async Task<string> IntentarAsync(IBrowserContext contexto, string? password = null)
    {
        try
        {
            using var tope = new CancellationTokenSource(Tope);
            // WaitAsync enforces the 20 s cap even while a Playwright call inside is not watching
            // the token. The goto alone may take up to 15 s of it.
            return await HacerAsync(contexto, tope.Token).WaitAsync(tope.Token);
        }
        catch (OperationCanceledException) { return $"error: tardó más de {Tope.TotalSeconds:0} s"; }
        catch (Exception ex) { return "error: " + ClientePortalSat.SanearYRecortar(ex.Message.Split('\n')[0], password); }
    }

    private static async Task<string> HacerAsync(IBrowserContext contexto, CancellationToken ct)
    {
        // Se usa la última página abierta del contexto; si no hay ninguna, se abre una nueva en
        // el mismo contexto.
        var pagina = contexto.Pages.LastOrDefault(p => !p.IsClosed) ?? await contexto.NewPageAsync();
        await pagina.GotoAsync("https://wwwmat.sat.gob.mx/buzon",
            new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 15000 });

        // El enlace se busca en todos los marcos de la página durante 5 s.
        var limite = DateTime.UtcNow.AddSeconds(5);
        // A do-while, so the frames are searched at least once even if the goto used up the 5 s.
        do
        {
            ct.ThrowIfCancellationRequested();
            // Snapshot of the frames, since the list can change while each CountAsync is awaited.
            foreach (var frame in pagina.Frames.ToList())
            {
                ILocator enlace;
                try
                {
                    enlace = frame.Locator("a:has-text(\"Cerrar sesión\")").First;
                    if (await enlace.CountAsync() == 0) { continue; }
                }
                catch (PlaywrightException) { continue; } // el marco se desechó entre el listado y CountAsync
                await FlujoBuzonTributario.PulsarAsync(enlace);
                // Gives the sign-out 2 s to run before "OK" is returned. Hitting the cap here
                // still reports an error.
                await Task.Delay(2000, ct);
                return "OK";
            }
            await Task.Delay(500, ct);
        }
        while (DateTime.UtcNow < limite);

        return "no se encontró el enlace";
    }
}
