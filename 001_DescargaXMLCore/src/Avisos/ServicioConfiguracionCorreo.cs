using System.Security.Cryptography;
using DescargaXML.Core.Correo;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Avisos;

/// <summary>
/// Persiste la configuración del correo de avisos en la única fila de
/// <c>ConfiguracionJob</c>, dejando la contraseña cifrada.
/// </summary>
public sealed class ServicioConfiguracionCorreo
{
    /// <summary>
    /// La configuración vive en una sola fila.
    /// </summary>
    private const int IdUnico = 1;

    /// <summary>
    /// Aviso cuando la contraseña guardada no se puede descifrar.
    /// </summary>
    public const string PasswordIlegible = "No se pudo leer la contraseña guardada del correo; vuelve a capturarla.";

    private readonly AppDbContext _db;
    private readonly ISecretProtector _protector;

    public ServicioConfiguracionCorreo(AppDbContext db, ISecretProtector protector)
    {
        _db = db;
        _protector = protector;
    }

    /// <summary>
    /// La fila vigente, o una nueva con valores por omisión.
    /// </summary>
    /// <remarks>
    /// AsNoTracking: aquí solo se lee.
    /// </remarks>
    public async Task<ConfiguracionJob> LeerAsync(CancellationToken ct)
    {
        var c = await _db.ConfiguracionesJob.AsNoTracking().FirstOrDefaultAsync(c => c.Id == IdUnico, ct);
        return c ?? new ConfiguracionJob { Id = IdUnico };
    }

    /// <summary>
    /// Guarda. Devuelve el aviso de lo que impide guardar, o null si ya
    /// quedó.
    /// </summary>
    public async Task<string?> GuardarAsync(
        CambiosCorreo c,
        int? usuarioId,
        CancellationToken ct)
    {
        // Each check returns its own message and stops, so only the first problem is reported and
        // nothing is saved.
        if (c.Puerto is < 1 or > 65535)
            return "El puerto debe ser de 1 a 65535.";
        if (c.HoraAvisos is < 0 or > 23)
            return "La hora debe ser de 0 a 23.";
        if (!Enum.IsDefined(c.Seguridad))
            return "Elige la seguridad de la conexión.";
        // A null or blank server passes here. FaltaParaEnviar is what reports it as missing.
        if ((c.Servidor?.Trim().Length ?? 0) > 255)
            return "El servidor no puede pasar de 255 caracteres.";
        if ((c.Usuario?.Trim().Length ?? 0) > 255)
            return "El usuario no puede pasar de 255 caracteres.";

        var remitente = c.Remitente?.Trim();
        if ((remitente?.Length ?? 0) > 320)
            return "El remitente no puede pasar de 320 caracteres.";
        // An empty sender skips the address check and is later stored as NULL.
        if (!string.IsNullOrEmpty(remitente) && !RemitenteValido(remitente))
            return "El remitente no es un correo válido.";

        var url = c.UrlPublica?.Trim();
        // The scheme and length checks run on the trimmed text before trailing slashes are
        // removed, so those slashes count toward the 500.
        if (!string.IsNullOrEmpty(url) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "La dirección de Control Agent debe empezar con http:// o https://.";
        if ((url?.Length ?? 0) > 500)
            return "La dirección de Control Agent no puede pasar de 500 caracteres.";

        // This query is tracked, unlike the one in LeerAsync, so SaveChangesAsync writes the
        // edits. When the row is absent, a new one with Id 1 is added.
        var config = await _db.ConfiguracionesJob.FirstOrDefaultAsync(x => x.Id == IdUnico, ct);
        if (config is null)
        {
            config = new ConfiguracionJob { Id = IdUnico };
            _db.ConfiguracionesJob.Add(config);
        }

        config.CorreoServidor = Vacio(c.Servidor);
        config.CorreoPuerto = c.Puerto;
        config.CorreoSeguridad = c.Seguridad;
        config.CorreoUsuario = Vacio(c.Usuario);

        // Vacía conserva la actual; escrita, la reemplaza cifrada.
        if (!string.IsNullOrEmpty(c.PasswordNueva))
            config.CorreoPasswordCifrado = _protector.Protect(c.PasswordNueva);

        config.CorreoRemitente = Vacio(remitente);

        config.UrlPublica = string.IsNullOrEmpty(url) ? null : NormalizarUrl(url);
        config.HoraAvisos = c.HoraAvisos;

        config.ModificadoUtc = DateTime.UtcNow;
        config.ModificadoPorUsuarioId = usuarioId;

        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Lo que el job necesita para mandar. Null cuando falta algo o la
    /// contraseña no se puede leer.
    /// </summary>
    public async Task<DatosCorreo?> DatosListosAsync(CancellationToken ct)
    {
        var config = await LeerAsync(ct);
        // Missing fields are checked before the password, the same order MotivoNoListoAsync
        // reports them in.
        if (FaltaParaEnviar(config) is not null) return null;
        if (!TryLeerPassword(config, out var password)) return null;

        // FaltaParaEnviar has just confirmed that server, sender and URL are not blank.
        return new DatosCorreo(
            config.CorreoServidor!,
            config.CorreoPuerto,
            config.CorreoSeguridad,
            config.CorreoUsuario!,
            password!,
            config.CorreoRemitente!,
            config.UrlPublica!);
    }

    /// <summary>
    /// Por qué no se puede enviar, en lenguaje de administrador, o null si
    /// ya se puede. Distingue tener algo pendiente de capturar de tener la
    /// contraseña ilegible.
    /// </summary>
    public async Task<string?> MotivoNoListoAsync(CancellationToken ct)
    {
        var config = await LeerAsync(ct);
        var falta = FaltaParaEnviar(config);
        if (falta is not null) return falta;

        return TryLeerPassword(config, out _) ? null : PasswordIlegible;
    }

    /// <summary>
    /// False cuando hay una contraseña guardada y no se puede leer.
    /// </summary>
    private bool TryLeerPassword(ConfiguracionJob c, out string? password)
    {
        password = null;
        // When no password is stored, this counts as success and the password stays null.
        if (string.IsNullOrEmpty(c.CorreoPasswordCifrado)) return true;

        try
        {
            password = _protector.Unprotect(c.CorreoPasswordCifrado);
            return true;
        }
        catch (CryptographicException)
        {
            // Only CryptographicException maps to false. Any other exception propagates to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Lo que falta para armar y mandar, en lenguaje de administrador, o
    /// null si con eso basta. La contraseña no entra: es opcional.
    /// </summary>
    public static string? FaltaParaEnviar(ConfiguracionJob c)
    {
        if (string.IsNullOrWhiteSpace(c.CorreoServidor)) return "Falta el servidor de correo.";
        if (string.IsNullOrWhiteSpace(c.CorreoRemitente)) return "Falta el remitente.";
        if (string.IsNullOrWhiteSpace(c.UrlPublica)) return "Falta la dirección de Control Agent.";
        return null;
    }

    /// <summary>
    /// Quita espacios y las barras finales de sobra.
    /// </summary>
    public static string NormalizarUrl(string url) =>
        url.Trim().TrimEnd('/');

    /// <summary>
    /// Un correo con arroba y dominio; lo demás se descarta antes de
    /// llegar al servidor.
    /// </summary>
    private static bool RemitenteValido(string remitente) =>
        MimeKit.MailboxAddress.TryParse(OpcionesRemitente, remitente, out var direccion)
        && direccion.Address.Contains('@');

    /// <summary>
    /// Rejects addresses with no domain part, such as "user". RemitenteValido also requires an '@'.
    /// </summary>
    private static readonly MimeKit.ParserOptions OpcionesRemitente = new()
    {
        AllowAddressesWithoutDomain = false,
    };

    /// <summary>
    /// En blanco se guarda como NULL y no como cadena vacía.
    /// </summary>
    private static string? Vacio(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
