using System.Security.Claims;
using DescargaXML.Core.Certificados;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Instalacion;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>
/// La operación del certificado HTTPS: se ve y se cambia desde las Configuraciones, y el puerto HTTP que se muestra
/// es el que dice <c>instalacion.json</c>.
/// </summary>
[Authorize(Policy = Politicas.SoloAdministrador)]
// Cubre el PFX más su contraseña y las dos constancias, con holgura. Así un archivo grande se rechaza sin leerse
// entero ni gastarle un segundo a la llave. Cada <form> lleva enctype multipart/form-data, que es el que obliga al
// navegador a mandar el archivo; sin ese atributo los campos ni viajan.
[RequestSizeLimit(TamanoMaximoSolicitud)]
public class CertificadoModel : PageModel
{
    /// <summary>El PFX más su clave, las dos constancias y margen, con sobra. Tope de la solicitud entera.</summary>
    private const int TamanoMaximoSolicitud = 224 * 1024;

    private readonly ServicioCertificadoHttps _servicio;
    private readonly UbicacionInstalacion _ubicacion;
    private readonly ILogger<CertificadoModel> _logger;

    public CertificadoModel(
        ServicioCertificadoHttps servicio,
        UbicacionInstalacion ubicacion,
        ILogger<CertificadoModel> logger)
    {
        _servicio = servicio;
        _ubicacion = ubicacion;
        _logger = logger;
        Config = new ConfiguracionHttps();
        // Shown only until OnGetAsync loads the saved port.
        FormPuerto = ConfiguracionHttps.PuertoPorOmision;
    }

    public ConfiguracionHttps Config { get; private set; }

    /// <summary>Puerto HTTP del servicio, de <c>instalacion.json</c>; <c>null</c> si no se pudo leer.</summary>
    public int? PuertoHttp { get; private set; }

    public SolicitudCertificado? Pendiente { get; private set; }

    /// <summary>Hay una revisión pendiente; solo cuenta si hay dominio configurado.</summary>
    public bool RevisionPendiente { get; private set; }

    public ModosCertificado Modos { get; private set; }

    /// <summary>La tarea no ha reportado una revisión reciente.</summary>
    public bool TareaSinReportar { get; private set; }

    public string? FormDominio { get; private set; }

    public int FormPuerto { get; private set; }

    public string? FormCorreo { get; private set; }

    public string? Error { get; private set; }

    public string? Mensaje { get; private set; }

    /// <summary>Estado en texto del puerto 80, para la página.</summary>
    public string Puertos80Texto
    {
        get
        {
            // A null value means port 80 has not been checked yet.
            if (Config.Puerto80Libre == true) { return "Libre"; }
            if (Config.Puerto80Libre == false) { return "Ocupado"; }
            return "Sin revisar";
        }
    }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // La redirección tras guardar deja su mensaje aquí: el usuario no se queda dudando.
        Mensaje = TempData["Mensaje"] as string;
        await CargarAsync(ct);

        // El formulario parte de lo que ya está guardado.
        FormDominio = Config.Dominio;
        // Saved values replace the constructor defaults.
        FormPuerto = Config.Puerto;
        FormCorreo = Config.Correo;
        return Page();
    }

    /// <summary>Guarda dominio y puerto sin pedir nada; se aplican cuando el usuario elija un modo.</summary>
    public async Task<IActionResult> OnPostDatosAsync(string? dominio, int puerto, CancellationToken ct)
    {
        // Kept so that a rejected form shows back what was typed.
        FormDominio = dominio;
        FormPuerto = puerto;

        try
        {
            await _servicio.GuardarDatosAsync(dominio, puerto, ct);
            TempData["Mensaje"] = "Dominio y puerto guardados. Se aplican cuando elijas un modo.";
            // Success redirects so that a reload does not resend the form. The message travels in
            // TempData.
            return RedirectToPage();
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a message on the page; any other exception
            // propagates. The page is rebuilt here because a POST handler does not run OnGetAsync.
            Error = ex.Message;
            return await RecargarAsync(ct);
        }
    }

    /// <summary>Solicita el modo TS Plus.</summary>
    public async Task<IActionResult> OnPostTsPlusAsync(CancellationToken ct)
    {
        try
        {
            await _servicio.SolicitarTsPlusAsync(UsuarioSesion(), ct);
            // Logged only after the service accepts the request.
            _logger.LogInformation("Solicitud de certificado HTTPS (TS Plus) por {Usuario}", UsuarioSesion());
            TempData["Mensaje"] = "Solicitud enviada. Se aplicará en los próximos minutos.";
            return RedirectToPage();
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            return await RecargarAsync(ct);
        }
    }

    public async Task<IActionResult> OnPostLetsEncryptAsync(string? correo, CancellationToken ct)
    {
        FormCorreo = correo;

        try
        {
            await _servicio.SolicitarLetsEncryptAsync(correo, UsuarioSesion(), ct);
            _logger.LogInformation("Solicitud de certificado HTTPS (Let's Encrypt) por {Usuario}", UsuarioSesion());
            TempData["Mensaje"] = "Solicitud enviada. Se aplicará en los próximos minutos.";
            return RedirectToPage();
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            return await RecargarAsync(ct);
        }
    }

    public async Task<IActionResult> OnPostManualAsync(
        IFormFile? certificado, IFormFile? llave, IFormFile? cadena, string? contrasenaManual, CancellationToken ct)
    {
        try
        {
            // One field takes either a PFX or a plain certificate, and the extension decides
            // which. So at most one of pfx and cer is set, and neither is set when no file came.
            var conDatos = await LeerAsync(certificado, "del certificado", ct);
            var pfx = EsPfx(certificado) ? conDatos : null;
            // An empty password is passed as null.
            var contrasena = string.IsNullOrEmpty(contrasenaManual) ? null : contrasenaManual;
            var cer = pfx == null ? conDatos : null;
            var conLlave = await LeerAsync(llave, "de la llave", ct);
            var conCadena = await LeerAsync(cadena, "de la cadena", ct);

            var manual = new ArchivoCertificadoManual(pfx, contrasena, cer, conLlave, conCadena);
            await _servicio.SolicitarManualAsync(manual, UsuarioSesion(), ct);
            _logger.LogInformation("Solicitud de certificado HTTPS (manual) por {Usuario}", UsuarioSesion());
            TempData["Mensaje"] = "Certificado recibido y validado. Se aplicará en los próximos minutos.";
            return RedirectToPage();
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            return await RecargarAsync(ct);
        }
    }

    public async Task<IActionResult> OnPostQuitarAsync(CancellationToken ct)
    {
        try
        {
            await _servicio.SolicitarQuitarAsync(UsuarioSesion(), ct);
            _logger.LogInformation("Solicitud de quitar el certificado HTTPS por {Usuario}", UsuarioSesion());
            TempData["Mensaje"] = "Solicitud enviada. El HTTPS se quita en los próximos minutos.";
            return RedirectToPage();
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            return await RecargarAsync(ct);
        }
    }

    /// <summary>El archivo a bytes, sin tener que escribirlo en disco en ningún momento.</summary>
    private static async Task<byte[]?> LeerAsync(IFormFile? archivo, string quien, CancellationToken ct)
    {
        // No file, or an empty one, is not an error here; the service decides what is required.
        if (archivo == null || archivo.Length == 0)
        {
            return null;
        }

        // Checked before reading, so at most 64 KB is buffered. Three files at 64 KB make 192 KB,
        // which leaves 32 KB of the 224 KB request limit for the password and other fields.
        if (archivo.Length > 64 * 1024)
        {
            throw new InvalidOperationException($"El archivo {quien} pasa de 64 KB. Revisa que sea el correcto.");
        }

        using var memoria = new MemoryStream();
        await archivo.CopyToAsync(memoria, ct);
        return memoria.ToArray();
    }

    private static bool EsPfx(IFormFile? archivo)
    {
        // Lowercased, so .PFX and .P12 count too. No file means no extension, so it is not a PFX.
        var extension = Path.GetExtension(archivo?.FileName ?? string.Empty).ToLowerInvariant();
        return extension is ".pfx" or ".p12";
    }

    private async Task<IActionResult> RecargarAsync(CancellationToken ct)
    {
        await CargarAsync(ct);

        // Fields the request did not send show the saved values; sent ones keep what was typed.
        ICollection<string> campos = Request.HasFormContentType ? Request.Form.Keys : Array.Empty<string>();
        if (!campos.Contains("dominio")) { FormDominio = Config.Dominio; }
        if (!campos.Contains("puerto")) { FormPuerto = Config.Puerto; }
        if (!campos.Contains("correo")) { FormCorreo = Config.Correo; }
        return Page();
    }

    private async Task CargarAsync(CancellationToken ct)
    {
        Config = await _servicio.LeerAsync(ct);
        PuertoHttp = LeerPuertoHttp();
        Pendiente = await _servicio.SolicitudEnCursoAsync(ct);

        // One clock reading serves both checks, so Modos and TareaSinReportar judge the same
        // instant.
        var ahoraUtc = DateTime.UtcNow;
        Modos = ServicioCertificadoHttps.Modos(Config, ahoraUtc);
        // A pending revision counts only when a domain is set.
        RevisionPendiente = !string.IsNullOrWhiteSpace(Config.Dominio) && ServicioCertificadoHttps.RevisionPendiente(Config);
        TareaSinReportar = ReglasCertificadoHttps.TareaSinReportar(Config.UltimaRevisionUtc, ahoraUtc);
    }

    /// <summary>
    /// El puerto HTTP de <c>instalacion.json</c>. <c>null</c> si no se pudo leer, en vez de adivinar el del
    /// certificado.
    /// </summary>
    private int? LeerPuertoHttp()
    {
        // A missing file gives null without a warning. Only read and parse failures are logged;
        // other exceptions propagate.
        if (!_ubicacion.Existe)
        {
            return null;
        }

        try
        {
            return ConfiguracionInstalacion.Leer(_ubicacion.Ruta).Puerto;
        }
        catch (Exception ex) when (ex is
            InvalidDataException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "No se pudo leer el puerto HTTP de {Archivo}", "instalacion.json");
            return null;
        }
    }

    /// <summary>
    /// Without a name claim, requests and logs record "desconocido".
    /// </summary>
    private string UsuarioSesion() => User.FindFirstValue(ClaimTypes.Name) ?? "desconocido";

    /// <summary>Fecha en hora de México, para el texto de la página; "—" si no hay fecha.</summary>
    public static string Fecha(DateTime? utc) =>
        utc.HasValue ? Core.PortalSat.HoraMexico.DesdeUtc(utc.Value).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        : "—";

    /// <summary>Nombre de un modo para el texto de la página.</summary>
    public static string NombreModo(ModoCertificado? modo) => modo switch
    {
        ModoCertificado.TsPlus => "TS Plus",
        ModoCertificado.LetsEncrypt => "Let's Encrypt",
        ModoCertificado.Manual => "Manual",
        _ => "—",
    };
}
