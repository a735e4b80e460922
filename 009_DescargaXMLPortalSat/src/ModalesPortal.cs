namespace DescargaXML.PortalSat;

using Microsoft.Playwright;

/// <summary>
/// Cierre de los modales de negocio que el portal abre tras el login
/// (<c>bootbox</c>, y en la presentación anual también <c>#modalDialog</c>), antes de navegar a la
/// siguiente pantalla.
/// </summary>
internal static class ModalesPortal
{
    /// <summary>Modal de la presentación mensual.</summary>
    public const string SelectorMensual = ".bootbox:visible";

    /// <summary>Modal de la presentación anual: el portal usa uno u otro.</summary>
    public const string SelectorAnual = ".bootbox:visible, #modalDialog:visible";

    /// <summary>El selector del modal a cerrar según el host del aplicativo del trámite.</summary>
    public static string SelectorParaHost(string hostRegreso)
        => hostRegreso.StartsWith("anual", StringComparison.OrdinalIgnoreCase)
            ? SelectorAnual
            : SelectorMensual;

    /// <summary>
    /// Cierra el modal visible con el botón de la regla de negocio (<see cref="AyudasDeclaraciones.BotonModalAPulsar"/>)
    /// y devuelve su texto. <c>null</c> si no había modal de negocio — así el llamador distingue
    /// «cerró un aviso» de «no había nada».
    /// </summary>
    public static async Task<string?> CerrarAsync(IPage pagina, CancellationToken ct = default, string selector = SelectorMensual)
    {
        try
        {
            // Only the first visible match is handled, so it closes one modal per call.
            var modal = pagina.Locator(selector).First;
            if (await modal.CountAsync() == 0) return null;
            // Newlines are flattened so the text is a single line for the rule and the log. The
            // read is capped at 3 s.
            var texto = ((await modal.InnerTextAsync(new() { Timeout = 3000 })) ?? "").Replace("\n", " ").Trim();
            var disponibles = new List<string>();
            // Only buttons whose text is exactly one of these names are offered. A null choice
            // leaves the modal open.
            foreach (var nombre in new[] { "Aceptar", "Cerrar" })
                if (await modal.Locator($"button:text-is(\"{nombre}\")").CountAsync() > 0) disponibles.Add(nombre);
            var boton = AyudasDeclaraciones.BotonModalAPulsar(texto, disponibles);
            if (boton is not null)
            {
                // A failed click is ignored, and the text is still returned so the caller knows a
                // modal was there.
                try { await modal.Locator($"button:text-is(\"{boton}\")").First.ClickAsync(new() { Timeout = 5000 }); }
                catch (PlaywrightException) { }
                // Cancellation here throws and is not caught by this method.
                await Task.Delay(1000, ct);
            }
            return texto;
        }
        catch (PlaywrightException) { return null; }
    }
}
