using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// Cierra la sesión del portal de declaraciones por navegador, con la página abierta: primero cierra los modales
/// que puedan tapar el enlace, después pulsa el enlace de cierre en cualquier página o marco y, si no aparece o
/// no se puede pulsar, navega directamente a <c>Home/LogOut</c>. Nunca debe hacer saltar un error al usuario por
/// cerrar mal.
/// </summary>
internal static class CierreSesionDeclaraciones
{
    /// <summary>
    /// Intenta el cierre con un tope de 15 s. Devuelve "OK", "no se encontró" o un texto de error saneado; no lanza.
    /// </summary>
    public static async Task<string> IntentarAsync(IBrowserContext contexto, PerfilPortalDeclaraciones perfil, string? password = null)
    {
        // Created outside the timed block so the cancellation handler can read what HacerAsync
        // already did.
        var estado = new Estado();
        try
        {
            // Tope holgado: que la espera no se trague el cierre.
            using var tope = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                // WaitAsync lets the caller stop at 15 s even if a Playwright call inside ignores
                // the token.
                return await HacerAsync(contexto, perfil, estado, tope.Token).WaitAsync(tope.Token);
            }
            catch (OperationCanceledException)
            {
                // Si el cierre ya se había dado antes de agotarse el tope, cuenta como hecho.
                return estado.Hecho ? "OK" : "error: tardó más de 15 s";
            }
        }
        catch (Exception ex) // NO lanzar. Quien llama lo registra y sigue.
        {
            // The password is passed so the message can be sanitized before it is returned as
            // text.
            return "error: " + ClientePortalSat.SanearYRecortar(ex.Message, password);
        }
    }

    private sealed class Estado
    {
        /// <summary>
        /// Written by the running close and read from the timeout handler, possibly on another
        /// thread.
        /// </summary>
        public volatile bool Hecho;
    }

    private static async Task<string> HacerAsync(IBrowserContext contexto, PerfilPortalDeclaraciones perfil, Estado estado, CancellationToken ct)
    {
        // El modal que queda abierto puede ocupar la página al completo y tapar el enlace de cierre: se limpia
        // primero.
        foreach (var abierta in contexto.Pages.ToList())
        {
            // Modals are closed only on declaration-host pages. Other pages in the context are
            // left alone.
            if (AyudasDeclaraciones.EsHostDeclaraciones(abierta.Url, perfil.HostRegreso))
                await ModalesPortal.CerrarAsync(abierta, ct, ModalesPortal.SelectorParaHost(perfil.HostRegreso));
        }

        // El enlace puede tardar en aparecer: se busca en todas las páginas y marcos durante unos segundos.
        var limite = DateTime.UtcNow.AddSeconds(4);
        // do-while searches at least once, every 500 ms for about 4 s, or roughly 8 attempts.
        ILocator? enlace;
        do
        {
            ct.ThrowIfCancellationRequested();
            enlace = await BuscarEnlaceAsync(contexto, ct);
            if (enlace is not null) break;
            await Task.Delay(500, ct);
        }
        while (DateTime.UtcNow < limite);

        if (enlace is not null)
        {
            try
            {
                // The 5 s click timeout fits inside the 15 s overall limit, leaving room for the
                // fallback.
                await enlace.ClickAsync(new LocatorClickOptions { Timeout = 5_000 });
                // «Hecho» antes de esperar: si el tope corta la espera, el clic ya cuenta.
                estado.Hecho = true;
                // If the limit cancels this delay, IntentarAsync still reports "OK" through Hecho.
                await Task.Delay(2000, ct);
                return "OK";
            }
            catch (PlaywrightException)
            {
                // El enlace se movió bajo la mano: siguiente medio.
            }
        }

        // Salvavidas: la misma URL, pero llamándola directa.
        var pagina = contexto.Pages.FirstOrDefault(p => AyudasDeclaraciones.EsHostDeclaraciones(p.Url, perfil.HostRegreso));
        // With no declaration page open there is nothing to navigate, so no fallback is attempted.
        if (pagina is null) return "no se encontró";

        // GotoAsync receives no token. Only the outer WaitAsync limits it, together with its own 8
        // s timeout.
        await pagina.GotoAsync(perfil.Raiz + "Home/LogOut",
            new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded, Timeout = 8_000 });
        // Set only after navigation returned. A timeout here reaches the outer catch as an error
        // text.
        estado.Hecho = true;
        await Task.Delay(1000, ct);
        return "OK";
    }

    /// <summary>El enlace «logout» en cuanto aparece en alguna página o documento; <c>null</c> si todavía no.</summary>
    private static async Task<ILocator?> BuscarEnlaceAsync(IBrowserContext contexto, CancellationToken ct)
    {
        foreach (var pagina in contexto.Pages.ToList())
        {
            // Pages and frames are copied because they can change across the awaits.
            foreach (var cuadro in pagina.Frames.ToList())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var loc = cuadro.Locator("a[href*=\"/Home/LogOut\"]").First;
                    // A count of zero means the link has not appeared yet in this frame, so the
                    // next one is tried.
                    if (await loc.CountAsync() > 0) return loc;
                }
                catch (PlaywrightException)
                {
                    // Marco que se cerró a media lectura: siguiente.
                }
            }
        }

        return null;
    }
}
