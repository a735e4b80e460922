using System.ComponentModel.DataAnnotations;
using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Licencias;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.PortalSat;
using DescargaXML.Web.Mcp;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>La conexión con la IA de una oficina (MCP).</summary>
/// <remarks>Hay un interruptor global y, además, cada plataforma de IA se enciende aparte.</remarks>
[Authorize(Policy = "SoloAdministrador")]
public class ConexionIaModel(ServicioConfiguracionMcp servicio, IEstadoLicencia licencia,
    ILogger<ConexionIaModel> logger, IConexionesClaudeOAuth conexiones,
    ServicioTokensPersonalesMcp tokens) : PageModel
{
    /// <summary>Texto que sale cuando el producto no incluye el módulo de IA.</summary>
    public const string SinModulo = "Tu licencia no incluye la conexión con IA";

    /// <summary>Aviso de privacidad que hay que aceptar antes de encender una IA.</summary>
    public const string TextoAviso = "Al encender la conexión, los datos que se consulten, incluidos CFDI de clientes y proveedores, se envían a la IA que se conecte y se procesan en la nube de su proveedor, también cuando la conexión es por red local. Solo se conectan los usuarios a los que les des permiso.";

    /// <summary>Mensaje de la casilla sin marcar.</summary>
    public const string MensajeCasilla = "Marca la casilla para aceptar el aviso antes de encender la conexión.";

    /// <summary>Estado guardado del MCP.</summary>
    public ConfiguracionMcp Config { get; private set; } = new();

    /// <summary>Si la licencia de esta oficina incluye la conexión con IA.</summary>
    public bool IncluyeModulo { get; private set; }

    /// <summary>Nombre de quien aceptó el aviso; null si aún no se acepta.</summary>
    public string? AceptadoPor { get; private set; }

    /// <summary>Dirección pública que se muestra en el formulario, guardada o no.</summary>
    public string? FormUrl { get; private set; }

    /// <summary>Error a mostrar en la pantalla.</summary>
    public string? Error { get; private set; }

    /// <summary>Mensaje informativo a mostrar en la pantalla.</summary>
    public string? Mensaje { get; private set; }

    /// <summary>Una fila por proveedor: su estado y si ya almacena CFDI.</summary>
    public IReadOnlyList<FilaPlataforma> Plataformas { get; private set; } = [];

    /// <summary>Conexiones de IA que se autorizaron con este servidor.</summary>
    public IReadOnlyList<ConexionClaudeOAuth> ConexionesOAuth { get; private set; } = [];

    /// <summary>Tokens personales de IA que todavía sirven para conectarse.</summary>
    public IReadOnlyList<TokenPersonalMcp> TokensVigentes { get; private set; } = [];

    /// <summary>
    /// Rebuilds the view after the post-redirect-get that every successful action ends with. The
    /// form shows the stored public address.
    /// </summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        // Reading TempData consumes it, so the message left by the last action shows only once.
        Mensaje = TempData["Mensaje"] as string;
        await CargarAsync(ct);
        FormUrl = Config.UrlPublica;
    }

    /// <summary>Quita la autorización de una conexión de IA.</summary>
    /// <remarks>Esa IA deja de poder usar la conexión.</remarks>
    public async Task<IActionResult> OnPostRevocarConexionAsync(string id, CancellationToken ct)
    {
        // The admin's id is passed to the revocation and logged, so a request without an
        // identifiable user is challenged before anything is touched.
        if (UsuarioActual.Id(User) is not { } actorId) return Challenge();
        var revocada = await conexiones.RevocarAsync(id, actorId, ct);
        logger.LogInformation(
            "Conexión OAuth de IA revocada por el administrador {Usuario}: {Revocada}",
            actorId, revocada);
        // A missing connection is not an error: the page still redirects, only with a different
        // message.
        TempData["Mensaje"] = revocada
            ? "Conexión revocada. La IA tendrá que autorizarse de nuevo."
            : "No se encontró esa conexión.";
        return RedirectToPage();
    }

    /// <summary>Revoca un token personal de IA.</summary>
    /// <remarks>Solo esa conexión se cae; las demás sesiones siguen.</remarks>
    public async Task<IActionResult> OnPostRevocarTokenAsync(int id, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId) return Challenge();
        var revocado = await tokens.RevocarAsync(id, actorId, ct);
        logger.LogInformation(
            "Token personal de IA {Token} revocado por el administrador {Usuario}: {Revocado}",
            id, actorId, revocado);
        TempData["Mensaje"] = revocado
            ? "Token revocado. Ya no sirve para conectar un cliente local."
            : "No se encontró ese token.";
        return RedirectToPage();
    }

    /// <summary>Enciende el servidor MCP, global, con la dirección pública y el aviso aceptado.</summary>
    public async Task<IActionResult> OnPostEncenderAsync(
        string? urlPublica, bool aceptoAviso, CancellationToken ct)
    {
        // Set before loading so that a rejected request shows the address the admin typed, not the
        // stored one.
        FormUrl = urlPublica;
        // Loaded before the checks because every early return renders the page and needs the
        // config, platform rows and lists.
        await CargarAsync(ct);

        // The license check comes first, so an office without the module sees that message even if
        // the box was left unticked.
        if (!IncluyeModulo)
        {
            Error = SinModulo;
            return Page();
        }
        // The global switch checks the notice here. Per platform, the flag is passed to the
        // service instead.
        if (!aceptoAviso)
        {
            Error = MensajeCasilla;
            return Page();
        }
        if (UsuarioActual.Id(User) is not { } actorId) return Challenge();

        try
        {
            // Only InvalidOperationException is turned into an on-screen error; its message is
            // shown as is. Any other exception propagates.
            await servicio.EncenderAsync(actorId, urlPublica, ct);
            logger.LogInformation("Conexión con IA encendida por el usuario {Usuario}", actorId);
            TempData["Mensaje"] = "Conexión con IA encendida. Solo se conectan los usuarios con permiso y las plataformas encendidas.";
            return RedirectToPage();
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            // Loads again so the page shows the stored state after the failed call.
            await CargarAsync(ct);
            return Page();
        }
    }

    /// <summary>Apaga el servidor MCP. Cortar un servicio siempre procede.</summary>
    public async Task<IActionResult> OnPostApagarAsync(CancellationToken ct)
    {
        // No license, notice or identity check: switching off must work even when the license no
        // longer includes the module.
        await servicio.ApagarAsync(ct);
        logger.LogInformation("Conexión con IA apagada");
        TempData["Mensaje"] = "Conexión con IA apagada. Ninguna IA puede conectarse.";
        return RedirectToPage();
    }

    /// <summary>Enciende una plataforma de IA.</summary>
    public async Task<IActionResult> OnPostEncenderPlataformaAsync(
        string plataforma, bool aceptoAviso, CancellationToken ct)
    {
        // Unknown platform names are rejected with 400 before anything is loaded.
        if (!EsPlataforma(plataforma, out var p)) return BadRequest();
        await CargarAsync(ct);

        if (!IncluyeModulo)
        {
            Error = SinModulo;
            return Page();
        }
        if (UsuarioActual.Id(User) is not { } actorId) return Challenge();

        try
        {
            // The notice flag goes to the service, which decides whether it is required. A refusal
            // comes back as an InvalidOperationException message.
            await servicio.EncenderPlataformaAsync(actorId, p, aceptoAviso, ct);
            logger.LogInformation("Plataforma de IA {Plataforma} encendida por el usuario {Usuario}", p, actorId);
            TempData["Mensaje"] = $"{Titulo(p)}: encendida. Solo se conectan los usuarios con permiso.";
            return RedirectToPage();
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            await CargarAsync(ct);
            return Page();
        }
    }

    /// <summary>Apaga una plataforma de IA.</summary>
    public async Task<IActionResult> OnPostApagarPlataformaAsync(string plataforma, CancellationToken ct)
    {
        // Like the global switch-off, there is no license check. The page is loaded only if the
        // service refuses.
        if (!EsPlataforma(plataforma, out var p)) return BadRequest();
        if (UsuarioActual.Id(User) is not { } actorId) return Challenge();

        try
        {
            await servicio.ApagarPlataformaAsync(actorId, p, ct);
            logger.LogInformation("Plataforma de IA {Plataforma} apagada por el usuario {Usuario}", p, actorId);
            TempData["Mensaje"] = $"{Titulo(p)}: apagada. Sus conexiones dejan de funcionar en su siguiente llamada o renovación.";
            return RedirectToPage();
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            await CargarAsync(ct);
            return Page();
        }
    }

    /// <summary>Guarda o quita la dirección pública sin tocar el encendido.</summary>
    public async Task<IActionResult> OnPostGuardarUrlAsync(string? urlPublica, CancellationToken ct)
    {
        // Kept so a rejected address is redisplayed as typed.
        FormUrl = urlPublica;
        try
        {
            await servicio.GuardarUrlPublicaAsync(urlPublica, ct);
            // A null or whitespace-only address gets the "removed" message. The address is saved
            // or removed without changing whether MCP is on.
            TempData["Mensaje"] = string.IsNullOrWhiteSpace(urlPublica)
                ? "Dirección pública quitada. La conexión queda solo en la red local."
                : "Dirección pública guardada.";
            return RedirectToPage();
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            await CargarAsync(ct);
            return Page();
        }
    }

    /// <summary>
    /// Fills everything the view reads. Every path that returns Page() calls it.
    /// </summary>
    private async Task CargarAsync(CancellationToken ct)
    {
        Config = await servicio.LeerAsync(ct);
        IncluyeModulo = (await licencia.ObtenerEstadoAsync(ct)).IncluyeMcpIa;
        // The accepter's name is looked up only when an acceptance date is stored.
        AceptadoPor = Config.AvisoAceptadoUtc is null ? null : await servicio.NombreAceptanteAsync(ct);
        var ultimos = await servicio.UltimosEncendidosAsync(ct);
        // One row per enum value, permitted or not. A platform missing from the last switch-on map
        // gets the default value.
        Plataformas = [.. Enum.GetValues<Plataforma>()
            .Select(p => new FilaPlataforma(p, Titulo(p), TextosPlataforma.Proveedor(p),
                Config.PlataformasPermitidas.Permite(p), ultimos.GetValueOrDefault(p)))];
        ConexionesOAuth = await conexiones.ListarAsync(null, ct);
        TokensVigentes = await tokens.ListarAsync(null, true, ct);
    }

    /// <summary>Título de la plataforma en la pantalla.</summary>
    public static string Titulo(Plataforma plataforma) =>
        plataforma == Plataforma.Local ? "Clientes locales" : TextosPlataforma.Nombre(plataforma);

    /// <summary>A quién se manda lo consultado.</summary>
    public static string Destino(Plataforma plataforma) =>
        plataforma == Plataforma.Local ? "al proveedor de la IA que uses en tu equipo" : $"a {TextosPlataforma.Proveedor(plataforma)}";

    /// <summary>Texto de la casilla de cada plataforma.</summary>
    public static string Casilla(Plataforma plataforma) => $"Acepto que los datos se envíen {Destino(plataforma)}.";

    /// <summary>
    /// Enum.TryParse alone accepts numeric text: "99" parses to an undefined value, which IsDefined
    /// rejects. Names are matched case-sensitively, and null fails the parse.
    /// </summary>
    private static bool EsPlataforma(string? texto, out Plataforma plataforma) =>
        Enum.TryParse(texto, out plataforma) && Enum.IsDefined(plataforma);

    /// <summary>Una fecha de la base en hora de México para mostrarla.</summary>
    public static string Fecha(DateTime? utc) =>
        utc is null ? "—" : HoraMexico.DesdeUtc(utc.Value).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
}
