/*
 * Administrators use this page to list users and teams and act on them: create, edit, unlock,
 * reset passwords, remove the second factor and delete users, and create, rename, change the
 * supervisor of, set the members of or delete teams. Each POST handler first reads the acting
 * user's id from the principal and returns a challenge if there is none. It then calls
 * ServicioUsuarios, ServicioEquipos or ServicioSegundoFactor. The handler stores the outcome in
 * TempData as "Aviso" or "Error" and redirects, and OnGetAsync reads that message back and reloads
 * the lists through CargarAsync.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Usuarios;

/// <summary>Datos que captura el administrador para un usuario.</summary>
public sealed class DatosUsuarioForm
{
    /// <summary>
    /// The null! initialisers only silence nullability warnings; a field missing from the post
    /// stays null and is passed on as is by ToDatos.
    /// </summary>
    public string Nombre { get; set; } = null!;
    public string Apellidos { get; set; } = null!;
    public string Puesto { get; set; } = null!;
    public string Correo { get; set; } = null!;
    public string? Telefono { get; set; }

    /// <summary>
    /// When the form posts no role, the new or edited user gets the plain user role.
    /// </summary>
    public DescargaXML.Core.Dominio.RolUsuario Rol { get; set; } =
        DescargaXML.Core.Dominio.RolUsuario.Usuario;

    public int? EquipoId { get; set; }

    /// <summary>Datos de alta o edición tal como los tomó el formulario.</summary>
    public DatosUsuario ToDatos() => new(Nombre, Apellidos, Puesto, Correo, Telefono, Rol, EquipoId);
}

/// <summary>Administración de usuarios y equipos.</summary>
[Authorize(Policy = "SoloAdministrador")]
public class IndexModel : PageModel
{
    private readonly ServicioUsuarios _servicio;
    private readonly ServicioEquipos _equipos;
    private readonly ServicioSegundoFactor _segundoFactor;

    /// <summary>
    /// These lists start empty so the view can render before CargarAsync runs; CargarAsync fills
    /// them on GET and on a failed create.
    /// </summary>
    public IReadOnlyList<UsuarioListado> Usuarios { get; private set; } =
        System.Array.Empty<UsuarioListado>();

    public IReadOnlyList<EquipoListado> Equipos { get; private set; } =
        System.Array.Empty<EquipoListado>();

    public IReadOnlyList<UsuarioListado> SupervisoresDisponibles { get; private set; } =
        System.Array.Empty<UsuarioListado>();

    public IReadOnlyDictionary<int, CargaUsuario> Cargas { get; private set; } =
        new Dictionary<int, CargaUsuario>();

    /// <summary>
    /// Nuevo feeds OnPostCrearAsync and Edicion feeds OnPostEditarAsync; both are bound on every
    /// POST, whichever form was sent.
    /// </summary>
    [BindProperty]
    public DatosUsuarioForm Nuevo { get; set; } = new();

    [BindProperty]
    public DatosUsuarioForm Edicion { get; set; } = new();

    /// <summary>
    /// Team member ids for OnPostMiembrosAsync; if none are posted it stays an empty list and is
    /// saved as such.
    /// </summary>
    [BindProperty]
    public List<int> Miembros { get; set; } = new();

    public IndexModel(
        ServicioUsuarios servicio,
        ServicioEquipos equipos,
        ServicioSegundoFactor segundoFactor)
    {
        _servicio = servicio;
        _equipos = equipos;
        _segundoFactor = segundoFactor;
    }

    /// <summary>
    /// Set by CargarAsync; it is null when the principal carries no id.
    /// </summary>
    public int? ActorId { get; private set; }
    public string? Aviso { get; private set; }
    public string? Error { get; private set; }

    /// <summary>
    /// SupportsGet lets the redirect's route value Pestana=equipos select the teams tab on the
    /// following GET.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Pestana { get; set; }

    [BindProperty]
    public string? NuevoUsuario { get; set; }

    [BindProperty]
    public string? NuevaPassword { get; set; }

    [BindProperty]
    public string? ConfirmarPassword { get; set; }

    [BindProperty]
    public bool EdicionExigirSegundoFactor { get; set; }

    [BindProperty]
    public bool EdicionPuedeConectarIa { get; set; }

    [BindProperty]
    public string? NuevaPasswordRestablecimiento { get; set; }

    [BindProperty]
    public string? ConfirmarPasswordRestablecimiento { get; set; }

    [BindProperty]
    public int? DestinoEmpresas { get; set; }

    [BindProperty]
    public int? DestinoPendientes { get; set; }

    [BindProperty]
    public int? DestinoSupervisor { get; set; }

    [BindProperty]
    public string? NombreEquipo { get; set; }

    /// <summary>
    /// Non-nullable, so a form that omits the supervisor binds 0 here.
    /// </summary>
    [BindProperty]
    public int SupervisorEquipo { get; set; }

    public bool EsPestanaEquipos => Pestana == "equipos";

    public async Task OnGetAsync(CancellationToken ct)
    {
        // Reading TempData consumes the message left by the POST that redirected here.
        Aviso = TempData["Aviso"] as string;
        Error = TempData["Error"] as string;
        await CargarAsync(ct);
    }

    public async Task<IActionResult> OnPostCrearAsync(CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        ResultadoUsuario resultado = await _servicio.CrearAsync(
            NuevoUsuario, NuevaPassword, ConfirmarPassword, Nuevo.ToDatos(), actorId, ct);

        // A failed create renders the page directly instead of redirecting, so the ModelState
        // error and the other typed values survive; the passwords are dropped and the users tab is
        // forced before reloading.
        if (!resultado.Exito)
        {
            ModelState.AddModelError(string.Empty, resultado.Error!);
            NuevaPassword = null;
            ConfirmarPassword = null;
            Pestana = "usuarios";
            await CargarAsync(ct);
            return Page();
        }

        // Trim only affects the displayed message; the service receives the untrimmed
        // NuevoUsuario.
        TempData["Aviso"] = $"Usuario '{NuevoUsuario!.Trim()}' dado de alta.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostEditarAsync(int usuarioId, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        ResultadoUsuario resultado = await _servicio.EditarAsync(usuarioId, Edicion.ToDatos(), actorId, ct);

        if (resultado.Exito)
        {
            // Both flags are applied only after the edit succeeds, and each call runs whatever the
            // other returns. If the second-factor call fails and the AI call succeeds, its error
            // text ends up in Aviso, not Error.
            ResultadoSegundoFactor exigencia = await _segundoFactor.EstablecerExigidoAsync(
                usuarioId, EdicionExigirSegundoFactor, actorId, HttpContext.Connection.RemoteIpAddress, ct);
            ResultadoUsuario ia = await _servicio.EstablecerPuedeConectarIaAsync(usuarioId, EdicionPuedeConectarIa, actorId, ct);
            TempData["Aviso"] = exigencia.Exito && ia.Exito ? "Usuario actualizado." : exigencia.Error ?? ia.Error;
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostQuitarSegundoFactorAsync(int usuarioId, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        // The client IP is passed along with the actor to the second-factor service.
        ResultadoSegundoFactor resultado = await _segundoFactor.QuitarAsync(
            usuarioId, actorId, HttpContext.Connection.RemoteIpAddress, ct);

        if (resultado.Exito)
        {
            TempData["Aviso"] = "Segundo factor quitado. El usuario lo dará de alta de nuevo al entrar.";
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRestablecerContrasenaAsync(int usuarioId, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        ResultadoUsuario resultado = await _servicio.RestablecerContrasenaAsync(
            usuarioId, NuevaPasswordRestablecimiento, ConfirmarPasswordRestablecimiento, actorId, ct);

        if (resultado.Exito)
        {
            TempData["Aviso"] = "Contraseña restablecida.";
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDesbloquearAsync(int usuarioId, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        ResultadoUsuario resultado = await _servicio.DesbloquearAsync(usuarioId, actorId, ct);

        if (resultado.Exito)
        {
            TempData["Aviso"] = "Usuario desbloqueado.";
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        return RedirectToPage();
    }

    /// <summary>La hora del bloqueo en hora de México, como se muestra al administrador.</summary>
    public static string HoraBloqueo(System.DateTime bloqueadoHastaUtc)
    {
        // Converts the UTC lock time to Mexico time and keeps only the 24-hour clock, zero-padded
        // (e.g. 09:05), with no date.
        return HoraMexico.DesdeUtc(bloqueadoHastaUtc).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    public async Task<IActionResult> OnPostEliminarAsync(int id, CancellationToken ct)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        // The three optional destinations come from the form; what a null destination means is
        // decided by the service.
        ResultadoUsuario resultado = await _servicio.EliminarAsync(
            id, actorId, DestinoEmpresas, DestinoSupervisor, DestinoPendientes, ct);

        if (resultado.Exito)
        {
            TempData["Aviso"] = "Usuario eliminado.";
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        return RedirectToPage();
    }

    public Task<IActionResult> OnPostCrearEquipoAsync(CancellationToken ct)
    {
        // The lambda captures the bound form fields and ct, and EquipoAsync supplies the actor id
        // once it has been checked.
        return EquipoAsync("Equipo creado.", actor => _equipos.CrearAsync(NombreEquipo, SupervisorEquipo, actor, ct));
    }

    public Task<IActionResult> OnPostRenombrarEquipoAsync(int equipoId, CancellationToken ct)
    {
        return EquipoAsync("Equipo renombrado.", actor => _equipos.RenombrarAsync(equipoId, NombreEquipo, actor, ct));
    }

    public Task<IActionResult> OnPostSupervisorEquipoAsync(int equipoId, CancellationToken ct)
    {
        return EquipoAsync("Supervisor cambiado.", actor => _equipos.CambiarSupervisorAsync(equipoId, SupervisorEquipo, actor, ct));
    }

    public Task<IActionResult> OnPostMiembrosAsync(int equipoId, CancellationToken ct)
    {
        return EquipoAsync("Miembros guardados.", actor => _equipos.GuardarMiembrosAsync(equipoId, Miembros, actor, ct));
    }

    public Task<IActionResult> OnPostEliminarEquipoAsync(int equipoId, CancellationToken ct)
    {
        return EquipoAsync("Equipo eliminado.", actor => _equipos.EliminarAsync(equipoId, actor, ct));
    }

    /// <summary>
    /// Shared flow for team actions: check the actor, run the action, store the message and return
    /// to the teams tab.
    /// </summary>
    private async Task<IActionResult> EquipoAsync(string aviso, System.Func<int, Task<ResultadoUsuario>> accion)
    {
        if (UsuarioActual.Id(User) is not { } actorId)
        {
            return Challenge();
        }

        ResultadoUsuario resultado = await accion(actorId);

        if (resultado.Exito)
        {
            TempData["Aviso"] = aviso;
        }
        else
        {
            TempData["Error"] = resultado.Error;
        }

        // The anonymous route value sets Pestana in the query string so the GET reopens the teams
        // tab.
        return RedirectToPage(new { Pestana = "equipos" });
    }

    private async Task CargarAsync(CancellationToken ct)
    {
        // Any value other than "equipos", including null, becomes "usuarios".
        Pestana = Pestana == "equipos" ? "equipos" : "usuarios";
        ActorId = UsuarioActual.Id(User);
        // The awaits run one after another; Usuarios and Equipos must both be loaded before
        // SupervisoresDisponibles can be computed below.
        Usuarios = await _servicio.ListarAsync(ct);
        Cargas = await _servicio.CargasAsync(ct);
        Equipos = await _equipos.ListarAsync(ct);
        // Un supervisor por equipo: solo aparecen los supervisores libres.
        System.Collections.Generic.HashSet<int> supervisan = Equipos.Select(e => e.SupervisorId).ToHashSet();
        SupervisoresDisponibles = Usuarios
            .Where(u => u.Rol == DescargaXML.Core.Dominio.RolUsuario.Supervisor && !supervisan.Contains(u.Id))
            .ToList();
    }
}
