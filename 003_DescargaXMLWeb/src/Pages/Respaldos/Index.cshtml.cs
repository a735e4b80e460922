using System.Globalization;
using System.Security.Claims;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Respaldos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DescargaXML.Web.Pages.Respaldos;

// "Guardar lo que hay": el respaldo manual.
[Authorize(Policy = "SoloAdministrador")]
public class IndexModel : PageModel
{
    private readonly ServicioRespaldos _servicio;
    private readonly AppDbContext _db;
    private readonly LlaveMaestraActual _llave;
    private readonly IOptions<OpcionesRespaldos> _opciones;
    private readonly ILogger<IndexModel> _logger;

    public IndexModel(ServicioRespaldos servicio, AppDbContext db, LlaveMaestraActual llave,
        IOptions<OpcionesRespaldos> opciones, ILogger<IndexModel> logger)
    {
        _servicio = servicio; _db = db; _llave = llave; _opciones = opciones; _logger = logger;
        // These defaults let the page render before CargarAsync runs. With Carpeta as (false,
        // false, null), PuedeGenerar stays false until the real state is loaded.
        Lista = []; Carpeta = new(false, false, null); Eliminaciones = [];
        UsuariosEliminacion = new Dictionary<int, string>();
        EliminacionesNoTerminadas = [];
    }

    private readonly PasswordHasher<Usuario> _hasher = new();

    public IReadOnlyList<RespaldoManual> Lista { get; private set; }
    public EstadoCarpetaRespaldos Carpeta { get; private set; }
    public long TamanoAlmacen { get; private set; }
    public RespaldoManual? Activo { get; private set; }
    public IReadOnlyList<EliminacionEmpresa> Eliminaciones { get; private set; }
    // Quién hizo cada baja: el id guardado vivía sin nombre al lado.
    public IReadOnlyDictionary<int, string> UsuariosEliminacion { get; private set; }
    // Las últimas eliminaciones que NO terminaron bien: una que falló a medias
    // —una copia que no se terminó de escribir, por ejemplo— tiene que verse
    // SIEMPRE completita, porque es con lo que luego se compara si el rastro
    // está íntegro. La lista de arriba solo muestra las hechas.
    public IReadOnlyList<SolicitudEliminacionEmpresa> EliminacionesNoTerminadas { get; private set; }
    public string RutaCarpeta => _opciones.Value.Carpeta;
    /// <summary>
    /// Only one backup may be pending or running at a time.
    /// </summary>
    public bool PuedeGenerar => Activo is null && Carpeta.Existe && Carpeta.SePuedeEscribir;
    public string MensajeCarpeta =>
        $"La carpeta de respaldos ({RutaCarpeta}) no está lista. Corre Instalar.exe y elige "
        + "Reparar una vez para prepararla.";

    public string? Mensaje { get; private set; }
    public string? ErrorLlave { get; private set; }
    public string? LlaveMostrada { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Mensaje = TempData["Mensaje"] as string;
        await CargarAsync(ct);
    }

    public async Task<IActionResult> OnPostGenerarAsync(bool incluirAlmacen, CancellationToken ct)
    {
        // Se revisa la carpeta ANTES de intentarlo y se explica la solución
        // —correr Instalar.exe y Reparar— sin tener que ir a buscarla.
        EstadoCarpetaRespaldos estado = _servicio.EstadoCarpeta();
        // The folder is checked again on the server even though the page hides the button, because
        // the state can change between loading the page and posting.
        if (!estado.Existe || !estado.SePuedeEscribir)
        {
            TempData["Mensaje"] = MensajeCarpeta;
            return RedirectToPage();
        }

        try
        {
            // Only an InvalidOperationException has its message shown to the user as is. Anything
            // else is logged and replaced by a generic message. Cancellation is not caught, so it
            // propagates.
            await _servicio.SolicitarAsync(UsuarioSesion(), incluirAlmacen, ct);
            TempData["Mensaje"] = "Respaldo pedido. Aparece aquí cuando termine.";
        }
        catch (InvalidOperationException e)
        {
            TempData["Mensaje"] = e.Message;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogError(e, "No se pudo encolar el respaldo manual.");
            TempData["Mensaje"] = "No se pudo encolar el respaldo.";
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostBorrarAsync(int id, CancellationToken ct)
    {
        try
        {
            // A false result means the backup was already gone, so the user gets a message instead
            // of an error.
            bool borrado = await _servicio.BorrarAsync(id, ct);
            TempData["Mensaje"] = borrado ? "Respaldo borrado." : "Ese respaldo ya no existe.";
        }
        catch (InvalidOperationException e)
        {
            TempData["Mensaje"] = e.Message;
        }

        return RedirectToPage();
    }

    // Un respaldo exento de la limpieza automática se borra solo con un motivo, que queda escrito en la
    // bitácora: nadie borra un respaldo que no se puede restaurar sin decir por qué.
    public async Task<IActionResult> OnPostBorrarForzadoAsync(int id, string? motivo, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(motivo))
        {
            TempData["Mensaje"] = "Escribe el motivo para forzar el borrado de un respaldo exento.";
            return RedirectToPage();
        }

        try
        {
            bool borrado = await _servicio.BorrarAsync(id, ct);
            if (borrado)
            {
                _db.Logs.Add(new LogEvento
                {
                    TimestampUtc = DateTime.UtcNow,
                    Tipo = TipoEvento.Sistema,
                    Exito = true,
                    Mensaje = ServicioIntentosPortalSat.Recortar(
                        $"Respaldo {id} borrado a la fuerza por {UsuarioSesion()}. Motivo: {motivo.Trim()}")!,
                });
                await _db.SaveChangesAsync(ct);
            }
            TempData["Mensaje"] = borrado ? "Respaldo borrado." : "Ese respaldo ya no existe.";
        }
        catch (InvalidOperationException e)
        {
            TempData["Mensaje"] = e.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnGetDescargarAsync(int id, string archivo)
    {
        // Only a path returned by the service is served. A null path becomes a 404.
        string? ruta = await _servicio.RutaArchivoAsync(id, archivo);
        if (ruta is null)
        {
            return NotFound();
        }

        return new PhysicalFileResult(ruta, "application/octet-stream")
        {
            FileDownloadName = Path.GetFileName(ruta),
            EnableRangeProcessing = true,
        };
    }

    // Ver la llave pide la contraseña OTRA VEZ, aunque la sesión ya esté abierta.
    public async Task<IActionResult> OnPostVerLlaveAsync(string password, CancellationToken ct)
    {
        // The user must still exist and be active in the database; a valid session alone is not
        // enough.
        int? idUsuario = UsuarioActual.Id(User);
        Usuario? usuario = idUsuario is null ? null : await _db.Usuarios.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == idUsuario && u.Activo, ct);

        // An empty password is rejected before hashing. Any result other than Failed counts as a
        // match, including SuccessRehashNeeded.
        if (usuario is not null && !string.IsNullOrEmpty(password)
            && _hasher.VerifyHashedPassword(usuario, usuario.PasswordHash, password)
                != PasswordVerificationResult.Failed)
        {
            LlaveMostrada = _llave.Valor;
            Response.Headers["Cache-Control"] = "no-store"; // no debe quedar cacheada
            _logger.LogWarning("El usuario {Usuario} vio la llave maestra", usuario.NombreUsuario);
        }
        else
        {
            // A missing user and a wrong password get the same message.
            ErrorLlave = "La contraseña no es correcta.";
            _logger.LogWarning("Contraseña incorrecta al pedir la llave maestra (usuario {Usuario})",
                UsuarioSesion());
        }

        // The page is rendered directly instead of redirecting, so the key exists only in this
        // response and never passes through TempData.
        await CargarAsync(ct);
        return Page();
    }

    private async Task CargarAsync(CancellationToken ct)
    {
        Lista = await _servicio.ListarAsync(ct);
        Carpeta = _servicio.EstadoCarpeta();
        TamanoAlmacen = await _servicio.TamanoAlmacenAsync(ct);
        // Activo is the first pending or running backup in the order ListarAsync returns.
        Activo = Lista.FirstOrDefault(x => x.Estado is EstadoRespaldo.Pendiente or EstadoRespaldo.EnCurso);
        // Las últimas 10 bajas. AsNoTracking: solo se lee.
        Eliminaciones = await _db.EliminacionesEmpresa.AsNoTracking()
            .OrderByDescending(e => e.Id).Take(10).ToListAsync(ct);

        // El nombre de quien hizo cada baja; si ese usuario ya no está, no aparece.
        // El id suelto en la tabla no le dice NADA a quien mira el rastro.
        List<int> quienes = Eliminaciones.Select(e => e.PorUsuarioId).Distinct().ToList();
        // Users that no longer exist are missing from the dictionary, so a lookup by PorUsuarioId
        // can fail to find a name.
        UsuariosEliminacion = await _db.Usuarios.AsNoTracking()
            .Where(u => quienes.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.NombreUsuario, ct);

        // Solo las que NO terminaron: las fallidas y las ya respaldadas que aún
        // esperan el borrado.
        EliminacionesNoTerminadas = await _db.SolicitudesEliminacionEmpresa.AsNoTracking()
            .Where(s => s.Estado == EstadoEliminacionEmpresa.Fallida
                || s.Estado == EstadoEliminacionEmpresa.Borrando)
            .OrderByDescending(s => s.Id).Take(10).ToListAsync(ct);
    }

    private string UsuarioSesion() =>
        User.FindFirstValue(ClaimTypes.Name) ?? "desconocido";

    public static string Fecha(DateTime utc) => HoraMexico.DesdeUtc(utc).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    public static string Tamano(long? bytes)
    {
        if (bytes is null)
        {
            return "—";
        }
        CultureInfo c = CultureInfo.GetCultureInfo("es-MX");
        string[] unidades = ["B", "KB", "MB", "GB", "TB"];
        double valor = bytes.Value;
        int i = 0;
        // The index stops at TB. For example, 1536 bytes gives "1.5 KB", while 500 bytes stays at
        // i = 0 and prints "500 B" with no decimals.
        while (valor >= 1024 && i < unidades.Length - 1)
        {
            valor /= 1024;
            i++;
        }
        return i == 0
            ? bytes.Value.ToString("N0", c) + " B"
            : valor.ToString("N1", c) + " " + unidades[i];
    }

    public static (string Clase, string Texto) EstadoTexto(EstadoRespaldo estado) =>
        estado switch
        {
            EstadoRespaldo.Hecho => ("dx-estado-ok", "Hecho"),
            EstadoRespaldo.Fallo => ("dx-estado-error", "Falló"),
            EstadoRespaldo.EnCurso => ("dx-estado-proceso", "En curso"),
            _ => ("dx-estado-proceso", "En cola"),
        };
}
