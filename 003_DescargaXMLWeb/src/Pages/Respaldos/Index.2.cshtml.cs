/*
 * Runs the administrator's backup screen: it lists recent manual backups and company deletions,
 * queues a Hangfire backup job, deletes backups, serves backup files for download and reveals the
 * encryption key after a password check. Every handler that renders the page first calls Cargar,
 * which fills all the public properties and closes any backup left marked active with no Hangfire
 * job behind it. POST handlers that redirect leave their notice in the session key
 * "Respaldos_Mensaje", and OnGetAsync shows it once. Backup state, folder checks and deletion go
 * through the shared Respaldador; listings read BaseContext directly.
 */
using System.ComponentModel.DataAnnotations;
using Pelterio.Licencias.Cliente;
using DescargaXML.Core;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Respaldos;

/// <summary>
/// Only the Administrador role reaches any handler, and posted forms must carry a valid antiforgery
/// token.
/// </summary>
[Authorize(Roles = "Administrador")]
[ValidateAntiForgeryToken]
public sealed class IndexModel(
    Respaldador respaldador,
    RespaldoOpciones opciones,
    kbBD kbBD,
    BaseContext contexto,
    Cifrador cifrador) : PageModel
{
    /// <summary>
    /// Caps both deletion listings at the newest 15 rows.
    /// </summary>
    private const int MaximoEliminaciones = 15;

    public IReadOnlyList<RespaldoManual> Lista { get; private set; } = [];
    public IReadOnlyList<EliminacionEmpresa> Eliminaciones { get; private set; } = [];
    public IReadOnlyList<SolicitudEliminacionEmpresa> EliminacionesNoTerminadas { get; private set; } = [];
    /// <summary>
    /// Maps PorUsuarioId to the user's Nombre; ids with no matching user simply have no entry.
    /// </summary>
    public IReadOnlyDictionary<int, string> UsuariosEliminacion { get; private set; } = new Dictionary<int, string>();
    /// <summary>
    /// Stays null until Cargar runs, which every handler does before returning Page().
    /// </summary>
    public CarpetaRespaldo Carpeta { get; private set; } = null!;
    public long TamanoAlmacen { get; private set; }
    public RespaldoManual? Activo { get; private set; }
    public bool PuedeGenerar { get; private set; }
    public string? Mensaje { get; private set; }
    public string MensajeCarpeta { get; private set; } = "";
    /// <summary>
    /// Set only after a correct password in OnPostVerLlaveAsync; every other render leaves it null.
    /// </summary>
    public string? LlaveMostrada { get; private set; }
    public string? ErrorLlave { get; private set; }

    public async Task OnGetAsync()
    {
        // Reading and then removing the key makes a notice appear on exactly one render after the
        // redirect.
        Mensaje = HttpContext.Session.GetString("Respaldos_Mensaje");
        HttpContext.Session.Remove("Respaldos_Mensaje");
        await Cargar();
    }

    public async Task<IActionResult> OnPostGenerarAsync(bool incluirAlmacen)
    {
        // Progreso reports both the active backup record and whether Hangfire holds a job; either
        // one blocks a new run.
        var progreso = respaldador.Progreso();

        // En curso o a punto de empezar: no se abre otro y no se deja entrar a Hangfire.
        if (progreso.Activo is not null || progreso.HayJobActivo)
        {
            HttpContext.Session.SetString("Respaldos_Mensaje", $"Ya hay un respaldo en curso ({progreso.Activo?.Paso ?? "en cola"}). Espera a que termine.");
            return RedirectToPage();
        }

        var carpeta = respaldador.InspeccionarCarpeta();
        // Redirects without a notice; the next render shows MensajeCarpeta and PuedeGenerar is
        // false.
        if (!carpeta.Existe || !carpeta.SePuedeEscribir)
            return RedirectToPage();

        // Si el almacén ya no cabe, el respaldo se quedaría a la mitad: mejor rechazarlo antes de empezar.
        if (incluirAlmacen && carpeta.BytesLibres is { } libres && libres < TamanoDelAlmacen())
        {
            // Checked only when free space is known. For example, with 2 GB free and a 3 GB store
            // this reports "faltan 1.0 GB"; the store size is measured again for the text.
            HttpContext.Session.SetString("Respaldos_Mensaje",
                $"No hay espacio suficiente para el respaldo y el almacén: faltan {TamanoLegible(TamanoDelAlmacen() - libres)}. Libera espacio en {carpeta.Ruta}.");
            return RedirectToPage();
        }

        // The job runs outside this request with the chosen flag, and its second argument is
        // passed as null; the redirect shows the queued state.
        BackgroundJob.Enqueue<TareaRespaldo>(t => t.EjecutarAsync(incluirAlmacen, null));
        return RedirectToPage();
    }

    /// <summary>
    /// An ordinary delete sends a null reason to BorrarAsync.
    /// </summary>
    public Task<IActionResult> OnPostBorrarAsync(int id) => Borrar(id, null);

    // Un respaldo marcado como exento de la limpieza automática solo se borra con un motivo, que
    // queda escrito en el repositorio: nadie borra un respaldo que no se puede restaurar sin decir por qué.
    public async Task<IActionResult> OnPostBorrarForzadoAsync(int id, string? motivo)
    {
        // A whitespace-only reason counts as missing; the page re-renders with the model error
        // instead of redirecting, so Cargar must run first.
        if (string.IsNullOrWhiteSpace(motivo))
        {
            await Cargar();
            ModelState.AddModelError(nameof(motivo), "Escribe el motivo para forzar el borrado de un respaldo exento.");
            return Page();
        }

        return await Borrar(id, motivo);
    }

    private async Task<IActionResult> Borrar(int id, string? motivo)
    {
        // Any queued or running job blocks deletion, not only a job for this backup.
        if (respaldador.Progreso().HayJobActivo)
        {
            HttpContext.Session.SetString("Respaldos_Mensaje", "No se puede borrar un respaldo mientras otro se está generando.");
            return RedirectToPage();
        }

        // The deleting administrator's UsuarioID goes to BorrarAsync with the reason; an unknown
        // user name throws instead of deleting anonymously.
        var usuario = await kbBD.obtenerUsuario(User.Identity!.Name!) ?? throw new InvalidOperationException("No se identifica al administrador.");
        await respaldador.BorrarAsync(id, usuario.UsuarioID, motivo);
        return RedirectToPage();
    }

    // El navegador baja el archivo directo de esta URL, sin pasar por un submit de formulario.
    public IActionResult OnGetDescargar(int id, string archivo)
    {
        // A past expiry plus no-store keep browsers and proxies from caching the backup file.
        Response.Headers.Expires = DateTimeOffset.UtcNow.AddDays(-7).ToString("R");
        Response.Headers.CacheControl = "no-cache,no-store,must-revalidate";

        // Only backups returned by Disponibles can be downloaded; any other id gives 404.
        var respaldo = respaldador.Disponibles().FirstOrDefault(r => r.Id == id);
        if (respaldo is null) return NotFound();

        // Every value of archivo other than "almacen" selects the database file.
        var nombre = archivo == "almacen" ? respaldo.ArchivoAlmacen : respaldo.ArchivoBase;
        if (nombre is null) return NotFound();

        // Ninguna base de datos se baja completa desde aquí. El .bak solo encierra credenciales si le
        // faltó la protección por archivo, y eso se cambia aparte y a sabiendas (RespaldoOpciones).
        if (archivo != "almacen" && opciones.BloquearDescargaBase)
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "La descarga de la base de datos completa está bloqueada." });

        // The file is read from the current backup folder, and the download name keeps only the
        // file-name part.
        return PhysicalFile(Path.Combine(respaldador.InspeccionarCarpeta().Ruta, nombre), TipoContenido(archivo), Path.GetFileName(nombre));
    }

    public async Task<IActionResult> OnPostVerLlaveAsync(string? password)
    {
        var usuario = await kbBD.obtenerUsuario(User.Identity!.Name!) ?? throw new InvalidOperationException("No se identifica al administrador.");

        // A missing password is checked as an empty string, and the client IP is passed to the
        // check.
        var res = await kbBD.verificarClave(usuario.CuentaID, password ?? "", HttpContext.Connection.RemoteIpAddress?.ToString());
        if (res.Resultado == LoginResultado.Correcto)
        {
            LlaveMostrada = await cifrador.ObtenerLlaveAsync();
            await Cargar();
            return Page();
        }

        // Any unsuccessful result other than Bloqueada gets the generic wrong-password text.
        ErrorLlave = res.Resultado switch
        {
            LoginResultado.Bloqueada => "Esta cuenta está bloqueada por demasiados intentos. Contacta a Soporte.",
            _ => "La contraseña no es correcta.",
        };

        await Cargar();
        return Page();
    }

    private async Task Cargar()
    {
        Carpeta = respaldador.InspeccionarCarpeta();
        TamanoAlmacen = TamanoDelAlmacen();
        // Shows the 20 newest backups by Id, read without tracking since the page only displays
        // them.
        Lista = await contexto.RespaldosManuales.AsNoTracking().OrderByDescending(r => r.Id).Take(20).ToListAsync();

        Eliminaciones = await contexto.EliminacionesEmpresas
            .AsNoTracking()
            .OrderByDescending(e => e.Id)
            .Take(MaximoEliminaciones)
            .ToListAsync();

        // With no deletions the user query is skipped and an empty map is used.
        var usuariosIds = Eliminaciones.Select(e => e.PorUsuarioId).Distinct().ToList();
        UsuariosEliminacion = usuariosIds.Count == 0
            ? new Dictionary<int, string>()
            : await contexto.Usuarios.AsNoTracking()
                .Where(u => usuariosIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.Nombre);

        // Only requests in state Rechazada or Fallida are listed as unfinished.
        EliminacionesNoTerminadas = await contexto.SolicitudesEliminacionEmpresas
            .AsNoTracking()
            .Where(s => s.Estado == EstadoEliminacionEmpresa.Rechazada || s.Estado == EstadoEliminacionEmpresa.Fallida)
            .OrderByDescending(s => s.Id)
            .Take(MaximoEliminaciones)
            .ToListAsync();

        // Picks one backup still Pendiente or EnCurso, if any; that record decides whether
        // generation is allowed.
        Activo = await contexto.RespaldosManuales
            .FirstOrDefaultAsync(r => r.Estado == EstadoRespaldo.Pendiente || r.Estado == EstadoRespaldo.EnCurso);

        // No se confía en el progreso recordado en la base: un servidor que murió a la mitad de
        // un respaldo lo dejaría colgado eternamente. Lo que manda es que Hangfire de verdad tenga
        // un trabajo de este respaldo en cola o corriendo: si ninguno existe, lo que quedó marcado es
        // zombi y se cierra como fallido para que el administrador pueda volver a intentarlo.
        if (Activo is not null && !respaldador.Progreso().HayJobActivo)
        {
            // Clearing Activo after marking it failed lets PuedeGenerar become true on this same
            // render.
            await respaldador.MarcarFallidoAsync(Activo.Id, "El respaldo no llegó a terminar, probablemente porque el servidor se reinició. Vuelve a generarlo.");
            Activo = null;
        }

        PuedeGenerar = Activo is null && Carpeta.Existe && Carpeta.SePuedeEscribir;
        // Worded only for the two causes: a folder that exists but cannot be written, or one that
        // does not exist.
        MensajeCarpeta = Carpeta.Existe ? "La carpeta de respaldos no se puede escribir. Revisa los permisos del usuario del sitio." : "La carpeta de respaldos está en blanco: usa el valor por omisión (el del Instalar) o uno válido. Revisa el renglón Respaldos en Salud del sistema.";
    }

    private long TamanoDelAlmacen()
    {
        var carpeta = respaldador.CarpetaAlmacen.Ruta;
        if (!Directory.Exists(carpeta)) return 0;
        // Adds the sizes of all files in every subfolder; a missing store folder counts as 0
        // bytes.
        return Directory.EnumerateFiles(carpeta, "*.*", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length);
    }

    /// <summary>
    /// Stored values are taken as UTC and shown in server local time; null shows a dash.
    /// </summary>
    public static string Fecha(DateTime? valor) =>
        valor.HasValue ? DateTime.SpecifyKind(valor.Value, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "—";

    public static string Tamano(long? bytes) => bytes.HasValue ? TamanoLegible(bytes.Value) : "—";

    /// <summary>
    /// Any state other than the three named ones is shown as a failure.
    /// </summary>
    public static (string Clase, string Texto) EstadoTexto(EstadoRespaldo estado) => estado switch
    {
        EstadoRespaldo.Pendiente => ("dx-estado-alerta", "En cola"),
        EstadoRespaldo.EnCurso => ("dx-estado-alerta", "En curso"),
        EstadoRespaldo.Completado => ("dx-estado-ok", "Completado"),
        _ => ("dx-estado-error", "Falló"),
    };

    /// <summary>
    /// Uses powers of 1024 and one decimal in the current culture: 1536 gives "1.5 KB", while 1023
    /// stays "1023 bytes".
    /// </summary>
    private static string TamanoLegible(long bytes)
    {
        const double Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024;
        return bytes switch
        {
            >= (long)Gb => $"{bytes / Gb:F1} GB",
            >= (long)Mb => $"{bytes / Mb:F1} MB",
            >= (long)Kb => $"{bytes / Kb:F1} KB",
            _ => $"{bytes} bytes",
        };
    }

    /// <summary>
    /// The store download is served as zip; the database file as generic binary.
    /// </summary>
    private static string TipoContenido(string archivo) => archivo == "almacen" ? "application/zip" : "application/octet-stream";
}
