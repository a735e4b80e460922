using Microsoft.Playwright;

namespace DescargaXML.PortalSat;

/// <summary>
/// Cierre de sesión del portal SAT, independiente del selector concreto del
/// botón. El enlace «Cerrar sesión» puede estar dentro de un iframe, por lo
/// que se busca en todas las páginas y marcos del contexto.
///
/// Algoritmo:
///  1. ESPERA VISIBLE: se reintenta cada 500 ms (tope 4 s) hasta que algún
///     selector casa con un elemento VISIBLE.
///  2. CLIC con timeout CORTO (5 s); después, espera activa hasta 10 s a que
///     CAMBIE la URL o LA LISTA DE PÁGINAS del contexto, más un margen de
///     2 s para que termine la redirección.
///
/// Valor devuelto: «OK» si el enlace se pulsó; en otro caso el motivo
/// («no se encontró», «error: …»).
/// </summary>
internal static class CierreSesionPortal
{
    /// <summary>selectores CSS en orden de preferencia; casan el enlace
    /// también cuando está dentro de un iframe (se busca en todos los
    /// marcos).</summary>
    private static readonly string[] Selectores =
    {
        "a:has-text(\"Cerrar sesión\")",
        "button:has-text(\"Cerrar sesión\")",
        "a:has-text(\"Cerrar Sesión\")",
        "a:has-text(\"Salir\")",
        "button:has-text(\"Salir\")",
        "[title*=\"Cerrar sesi\" i]",
    };

    /// <summary>Compartido con el tope de 15 s: si esa ventana expira
    /// DESPUÉS de pulsar, el cierre sigue contando como OK.</summary>
    private sealed class Estado
    {
        /// <summary>
        /// Written by the search task and read in the timeout handler, which may run on another
        /// thread; volatile makes the write visible there.
        /// </summary>
        public volatile bool Pulsado;
    }

    /// <summary>
    /// Intenta cerrar la sesión del portal. Devuelve "OK" si se pulsó el
    /// enlace, o el motivo si no (para el log del llamador). Tope total de
    /// 15 s; ante cualquier excepción devuelve el motivo SANEADO
    /// (SanearYRecortar con la contraseña), jamás lanza.
    /// </summary>
    public static async Task<string> IntentarAsync(IBrowserContext contexto, string? password = null)
    {
        var estado = new Estado();

        try
        {
            // tope único de 15 s para todo el cierre.
            using var tope = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            try
            {
                // ClickAsync does not take the token, so WaitAsync enforces the 15 s cap even when
                // an inner await ignores it. The abandoned task may keep running after the cap.
                return await BuscarYPulsarAsync(contexto, estado, password, tope.Token)
                    .WaitAsync(tope.Token);
            }
            catch (OperationCanceledException)
            {
                // si ya habíamos pulsado, no era un fallo del cierre.
                return estado.Pulsado
                    ? "OK"
                    : "error: tardó más de 15 s";
            }
        }
        catch (Exception ex)
        {
            return "error: " + ClientePortalSat.SanearYRecortar(ex.Message, password);
        }
    }

    private static async Task<string> BuscarYPulsarAsync(
        IBrowserContext contexto, Estado estado, string? password, CancellationToken ct)
    {
        // 1. Espera VISIBLE del enlace: el iframe tarda unos segundos en
        // cargar. Si el selector casa con un elemento no visible sigue esperando.
        var limite = DateTime.UtcNow.AddSeconds(4);
        ILocator? enlace;

        do
        {
            ct.ThrowIfCancellationRequested();
            (enlace, _) = await BuscarPasadaAsync(contexto, ct);

            if (enlace is not null)
            {
                break;
            }

            await Task.Delay(500, ct);

        } while (DateTime.UtcNow < limite);

        if (enlace is null)
        {
            return "no se encontró";
        }

        // Captured before the click so that any later change in URL or page count shows the click
        // took effect.
        var urlsAntes = contexto.Pages.Select(p => p.Url).ToList();

        try
        {
            // Clic con timeout CORTO: el enlace ejecuta un script, así que
            // el clic puede no devolver hasta que termine.
            await enlace.ClickAsync(new LocatorClickOptions
            {
                Timeout = 5000,
            });
            // Set only after ClickAsync returns, so a click that fails or times out never counts
            // as OK.
            estado.Pulsado = true;
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
        {
            return "error: " + ClientePortalSat.SanearYRecortar(ex.Message, password);
        }

        // 2. Espera activa (hasta 10 s) a que CAMBIE la URL o la LISTA de
        // páginas del contexto.
        var limiteUrl = DateTime.UtcNow.AddSeconds(10);

        // If nothing changes within 10 s, the result is still OK. Searching (4 s), clicking (5 s),
        // waiting (10 s) and the margin (2 s) can add up to 21 s, so the 15 s cap may cut this
        // step short; Pulsado then turns that into OK.
        while (DateTime.UtcNow < limiteUrl && !CambioUrl(contexto, urlsAntes))
        {
            await Task.Delay(250, ct);
        }

        await Task.Delay(2000, ct);

        return "OK";
    }

    /// <summary>
    /// Indica si la lista de páginas del contexto difiere de la
    /// capturada antes del clic: en cuenta O en algún elemento por índice.
    /// Enumerable.Zip se corta por la CUENTA MENOR, por lo que sin la
    /// comparación de longitud una página NUEVA no se veía.
    /// Los errores de Playwright (Url lanza con la página ya cerrada) se
    /// tratan como «no cambió».
    /// </summary>
    private static bool CambioUrl(IBrowserContext contexto, List<string> antes)
    {
        try
        {
            var actual = contexto.Pages.Select(p => p.Url).ToList();
            return actual.Count != antes.Count
                || actual.Zip(antes).Any(par => par.First != par.Second);
        }
        catch (PlaywrightException)
        {
            // Counts as no change, so polling continues until the 10 s limit.
            return false;
        }
    }

    private static async Task<(ILocator? Enlace, IPage? Pagina)> BuscarPasadaAsync(
        IBrowserContext contexto, CancellationToken ct)
    {
        // The selector is the outermost loop, so a preferred selector in any frame wins over a
        // weaker one in the main page.
        foreach (var selector in Selectores)
        {
            // The lists are copied because pages and frames can open or close during the awaits.
            foreach (var pagina in contexto.Pages.ToList())
            {
                foreach (var marco in pagina.Frames.ToList())
                {
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        var candidatos = await marco.Locator(selector).AllAsync();

                        foreach (var candidato in candidatos)
                        {
                            // Matches that are not visible are skipped, so the search falls
                            // through to the next candidate.
                            if (await candidato.IsVisibleAsync())
                            {
                                return (candidato, pagina);
                            }
                        }
                    }
                    catch (PlaywrightException)
                    {
                        // marco destruido o evaluación errando: se ignora y se
                        // sigue probando el resto
                    }
                }
            }
        }

        return (null, null);
    }
}
