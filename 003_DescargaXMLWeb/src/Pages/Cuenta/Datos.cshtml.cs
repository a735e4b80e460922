/*
 * Serves the account page where users edit their own contact data, see their read-only role, team
 * and position, and manage AI client access through personal MCP tokens and Claude OAuth
 * connections. Every handler first resolves the current user id and challenges when it is absent.
 * Handlers that re-render the page call CargarSoloLecturaAsync and CargarConexionAsync to refill
 * display-only properties, because those are not bound from the form. The revoke handlers and a
 * successful save redirect instead and pass messages through TempData. A generated token, together
 * with setup snippets for three CLIs, appears only in the response to the generation request.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;

using DescargaXML.Web.Mcp;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Cuenta;

public class DatosModel : PageModel
{
    private readonly ServicioUsuarios _servicio;
    private readonly ServicioEquipos _equipos;
    private readonly ServicioTokensPersonalesMcp _tokens;
    private readonly IConexionesClaudeOAuth _conexiones;
    private readonly TimeProvider _reloj;

    public IReadOnlyList<TokenPersonalMcp> Tokens { get; private set; } = [];
    public IReadOnlyList<ConexionClaudeOAuth> Conexiones { get; private set; } = [];

    public DatosModel(
        ServicioUsuarios servicio,
        ServicioEquipos equipos,
        ServicioTokensPersonalesMcp tokens,
        IConexionesClaudeOAuth conexiones,
        TimeProvider reloj)
    {
        _servicio = servicio;
        _equipos = equipos;
        _tokens = tokens;
        _conexiones = conexiones;
        _reloj = reloj;
    }

    public string? Aviso { get; private set; }

    public RolUsuario Rol { get; private set; }
    public string? Equipo { get; private set; }
    public string? Puesto { get; private set; }

    [BindProperty]
    public string? Nombre { get; set; }

    [BindProperty]
    public string? Apellidos { get; set; }

    [BindProperty]
    public string? Correo { get; set; }

    [BindProperty]
    public string? Telefono { get; set; }

    [BindProperty]
    public string? NombreToken { get; set; }

    [BindProperty]
    public int? DiasToken { get; set; }

    public bool PuedeConectarIa { get; private set; }
    public string? TokenNuevo { get; private set; }
    public string? ComandoClaude { get; private set; }
    public string? ComandoGemini { get; private set; }
    public string? ComandoCodex { get; private set; }
    public string? ErrorConexion { get; private set; }
    public string? AvisoConexion { get; private set; }

    /// <summary>
    /// EstadoToken reads this, so every token shown is judged against the same injected clock.
    /// </summary>
    public DateTime AhoraUtc => _reloj.GetUtcNow().UtcDateTime;

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        Aviso = TempData["Aviso"] as string;
        AvisoConexion = TempData["AvisoConexion"] as string;

        var usuario = await _servicio.ObtenerAsync(id.Value, ct);
        if (usuario is null)
        {
            return Challenge();
        }

        Nombre = usuario.Nombre;
        Apellidos = usuario.Apellidos;
        Correo = usuario.Correo;
        Telefono = usuario.Telefono;
        // Pre-fills the token lifetime field with 90 days; the field is posted back as DiasToken.
        DiasToken = 90;
        await CargarSoloLecturaAsync(usuario, ct);
        await CargarConexionAsync(usuario, ct);

        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        var resultado = await _servicio.EditarMisDatosAsync(
            id.Value, Nombre, Apellidos, Correo, Telefono, ct);

        // On failure the posted Nombre, Apellidos, Correo and Telefono are kept. The read-only and
        // connection data must be reloaded because this request never filled them.
        if (!resultado.Exito)
        {
            ModelState.AddModelError(string.Empty, resultado.Error!);
            var usuario = await _servicio.ObtenerAsync(id.Value, ct);

            if (usuario is null)
            {
                return Challenge();
            }

            await CargarSoloLecturaAsync(usuario, ct);
            await CargarConexionAsync(usuario, ct);
            return Page();
        }

        TempData["Aviso"] = "Datos guardados.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostGenerarTokenAsync(CancellationToken ct)
    {
        var id = UsuarioActual.Id(User);
        if (id is null)
        {
            return Challenge();
        }

        var usuario = await _servicio.ObtenerAsync(id.Value, ct);
        if (usuario is null)
        {
            return Challenge();
        }

        // The response may include the new token in plain text, so caches are told not to store
        // it.
        Response.Headers.CacheControl = "no-store";

        if (!usuario.PuedeConectarIa)
        {
            ErrorConexion = "El usuario no tiene permiso para conectarse con IA.";
        }
        else
        {
            try
            {
                // A missing name is passed as an empty string, while a null DiasToken is passed
                // through unchanged. The token is the first tuple element and the second element
                // is ignored.
                var (token, _) = await _tokens.GenerarAsync(
                    id.Value, NombreToken ?? "", DiasToken, ct);

                TokenNuevo = token;
                ComandoClaude = ComandoParaClaudeCode(token);
                ComandoGemini = ComandoParaGeminiCli(token);
                ComandoCodex = ComandoParaCodexCli(token);
            }
            catch (InvalidOperationException exception)
            {
                ErrorConexion = exception.Message;
            }
        }

        await CargarSoloLecturaAsync(usuario, ct);
        await CargarConexionAsync(usuario, ct);
        // Only the name field is cleared; DiasToken keeps the posted value for the next
        // generation.
        NombreToken = null;
        return Page();
    }

    public async Task<IActionResult> OnPostRevocarTokenAsync(
        int id,
        CancellationToken ct)
    {
        var usuarioId = UsuarioActual.Id(User);

        if (usuarioId is null)
        {
            return Challenge();
        }

        // Both the token id and the current user id are passed, and a false result is reported as
        // not found.
        var revocado = await _tokens.RevocarAsync(id, usuarioId.Value, ct);

        TempData["AvisoConexion"] = revocado
            ? "Token revocado. Ya no sirve para conectar un cliente local."
            : "No se encontró ese token.";

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRevocarConexionAsync(
        string id,
        CancellationToken ct)
    {
        var usuarioId = UsuarioActual.Id(User);

        if (usuarioId is null)
        {
            return Challenge();
        }

        // Connection ids are strings, unlike token ids; the same found or not-found reporting
        // applies.
        var revocado = await _conexiones.RevocarAsync(
            id,
            usuarioId.Value,
            ct);

        TempData["AvisoConexion"] = revocado
            ? "Conexión revocada. La IA tendrá que autorizarse de nuevo."
            : "No se encontró esa conexión.";

        return RedirectToPage();
    }

    private string DireccionMcp() =>
        Request.Scheme + "://" + Request.Host.Value + "/mcp";

    private string ComandoParaClaudeCode(string token) =>
        $"claude mcp add --transport http control-agent {DireccionMcp()} " +
        $"--header \"Authorization: Bearer {token}\"";

    /// <summary>
    /// The JSON braces stay literal because the values are inserted by ordinal Replace of
    /// %DIRECCION% and %TOKEN% rather than by interpolation.
    /// </summary>
    private string ComandoParaGeminiCli(string token) => """
        {
          "mcpServers": {
            "control-agent": {
              "httpUrl": "%DIRECCION%",
              "headers": {
                "Authorization": "Bearer %TOKEN%"
              }
            }
          }
        }
        """
        .Replace("%DIRECCION%", DireccionMcp(), StringComparison.Ordinal)
        .Replace("%TOKEN%", token, StringComparison.Ordinal);

    /// <summary>
    /// Uses the same placeholder substitution to produce a TOML table for the Codex CLI
    /// configuration.
    /// </summary>
    private string ComandoParaCodexCli(string token) => """
        [mcp_servers.control-agent]
        url = "%DIRECCION%"
        http_headers = { "Authorization" = "Bearer %TOKEN%" }
        """
        .Replace("%DIRECCION%", DireccionMcp(), StringComparison.Ordinal)
        .Replace("%TOKEN%", token, StringComparison.Ordinal);

    private async Task CargarConexionAsync(
        Usuario usuario,
        CancellationToken ct)
    {
        PuedeConectarIa = usuario.PuedeConectarIa;

        // Users without the permission get empty lists, so no tokens or connections are queried or
        // shown.
        if (!PuedeConectarIa)
        {
            Tokens = [];
            Conexiones = [];
            return;
        }

        Tokens = await _tokens.ListarAsync(usuario.Id, false, ct);
        Conexiones = await _conexiones.ListarAsync(usuario.Id, ct);
    }

    private async Task CargarSoloLecturaAsync(
        Usuario usuario,
        CancellationToken ct)
    {
        Rol = usuario.Rol;
        Puesto = usuario.Puesto;

        // Equipo stays null when the user has no team or when the team id is not among the results
        // of ListarAsync.
        if (usuario.EquipoId is { } equipoId)
        {
            var equipos = await _equipos.ListarAsync(ct);
            Equipo = equipos.FirstOrDefault(e => e.Id == equipoId)?.Nombre;
        }
    }

    /// <summary>
    /// Any state other than Revocado or Vencido is shown as Vigente.
    /// </summary>
    public string EstadoToken(TokenPersonalMcp token) =>
        ServicioTokensPersonalesMcp.Estado(token, AhoraUtc) switch
        {
            EstadoTokenPersonal.Revocado => "Revocado",
            EstadoTokenPersonal.Vencido => "Vencido",
            _ => "Vigente"
        };

    /// <summary>
    /// A null value renders as Nunca. Otherwise the UTC value is converted with HoraMexico.DesdeUtc
    /// and formatted as day/month/year with a 24-hour clock, using invariant culture so the layout
    /// does not depend on the server locale.
    /// </summary>
    public static string Fecha(DateTime? utc) => utc is null
        ? "Nunca"
        : HoraMexico.DesdeUtc(utc.Value).ToString(
            "dd/MM/yyyy HH:mm", global::System.Globalization.CultureInfo.InvariantCulture);
}
