using DescargaXML.Core.Avisos;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>Renglón del historial de envíos, ya armado para mostrarse.</summary>
public sealed record FilaEnvio(string Usuario, DateOnly Fecha, TipoEnvioAviso Tipo,
    EstadoEnvioAviso Estado, string? Error);

/// <summary>Da de alta el servidor de correo desde la interfaz y muestra si los avisos están saliendo.</summary>
[Authorize(Policy = "SoloAdministrador")]
public class CorreoModel(
    ServicioConfiguracionCorreo correo,
    ConfiguracionJobService jobs,
    AvisosCorreoJob job,
    AppDbContext db) : PageModel
{
    /// <summary>Servidor que envía.</summary>
    [BindProperty] public string? Servidor { get; set; }

    /// <summary>Puerto de salida.</summary>
    [BindProperty] public int Puerto { get; set; } = 587;

    /// <summary>Seguridad de la conexión.</summary>
    [BindProperty] public SeguridadCorreo Seguridad { get; set; } = SeguridadCorreo.StartTls;

    /// <summary>Usuario con el que inicia sesión en el servidor.</summary>
    [BindProperty] public string? Usuario { get; set; }

    /// <summary>Contraseña nueva; en blanco conserva la guardada.</summary>
    [BindProperty] public string? Password { get; set; }

    /// <summary>Remitente que firma los correos.</summary>
    [BindProperty] public string? Remitente { get; set; }

    /// <summary>Dirección pública de la aplicación.</summary>
    [BindProperty] public string? UrlPublica { get; set; }

    /// <summary>Hora a la que se mandan los avisos.</summary>
    [BindProperty] public int HoraAvisos { get; set; } = 8;

    /// <summary>Si ya hay una contraseña guardada.</summary>
    public bool TienePassword { get; private set; }

    /// <summary>Qué falta para que se manden correos; vacío si está completo.</summary>
    public string? Falta { get; private set; }

    /// <summary>Mensaje informativo a mostrar en la pantalla.</summary>
    public string? Aviso { get; private set; }

    /// <summary>Error a mostrar en la pantalla.</summary>
    public string? Error { get; set; }

    /// <summary>Envíos recientes, del más nuevo al más viejo.</summary>
    public IReadOnlyList<FilaEnvio> Envios { get; private set; } = [];

    /// <summary>
    /// Password is left null so the stored one never reaches the browser. TienePassword tells the
    /// view one exists.
    /// </summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        var config = await correo.LeerAsync(ct);
        Servidor = config.CorreoServidor;
        Puerto = config.CorreoPuerto;
        Seguridad = config.CorreoSeguridad;
        Usuario = config.CorreoUsuario;
        Password = null;
        Remitente = config.CorreoRemitente;
        UrlPublica = config.UrlPublica;
        HoraAvisos = config.HoraAvisos;
        await CargarAsync(ct);
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var cambios = new CambiosCorreo(Servidor, Puerto, Seguridad, Usuario, Password,
            Remitente, UrlPublica, HoraAvisos);
        // The service returns an error text, or null on success. The user id may be null and is
        // passed through unchanged.
        if (await correo.GuardarAsync(cambios, UsuarioActual.Id(User), ct) is { } error)
        {
            Error = error;
            // Cleared so a typed password is not sent back in the form after a failed save.
            Password = null;
            await CargarAsync(ct);
            return Page();
        }

        // Rescheduled only after a successful save, using the hour from the form.
        jobs.ReprogramarJobAvisos(HoraAvisos);
        TempData["Aviso"] = "Configuración del correo guardada.";
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostPruebaAsync(CancellationToken ct)
    {
        // Forbid here, where the other pages use Challenge, when the user has no id.
        if (UsuarioActual.Id(User) is not { } id) return Forbid();

        // The address is only used in the confirmation message.
        var correodelUsuario = await db.Usuarios.AsNoTracking()
            .Where(u => u.Id == id).Select(u => u.Correo).FirstOrDefaultAsync(ct);

        // Both outcomes travel in TempData and are shown by CargarAsync on the next GET.
        if (await job.EnviarPruebaAsync(id, ct) is { } error)
            TempData["Error"] = error;
        else
            TempData["Aviso"] = $"Te enviamos el correo de prueba a {correodelUsuario}.";

        return RedirectToPage();
    }

    private async Task CargarAsync(CancellationToken ct)
    {
        var config = await correo.LeerAsync(ct);
        // Only the presence of the ciphertext is checked; the password is never decrypted here.
        TienePassword = !string.IsNullOrEmpty(config.CorreoPasswordCifrado);
        Falta = ServicioConfiguracionCorreo.FaltaParaEnviar(config);

        Aviso = TempData["Aviso"] as string;
        // ??= keeps the error from a failed save over an older one in TempData.
        Error ??= TempData["Error"] as string;

        // The 30 most recent. Id breaks ties between sends with the same timestamp, so the order
        // stays stable.
        var envios = await db.EnviosAviso.AsNoTracking().Include(e => e.Usuario)
            .OrderByDescending(e => e.CreadoUtc).ThenByDescending(e => e.Id).Take(30).ToListAsync(ct);
        // A send whose user was deleted has no Usuario and shows a placeholder name.
        Envios = [.. envios.Select(e => new FilaEnvio(e.Usuario?.NombreParaMostrar ?? "(usuario eliminado)",
            e.Fecha, e.Tipo, e.Estado, e.Error))];
    }
}
