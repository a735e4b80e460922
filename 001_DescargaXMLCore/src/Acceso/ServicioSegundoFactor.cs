using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;

namespace DescargaXML.Core.Acceso;

/// <summary>
/// Activa, desactiva y administra el segundo factor de un usuario: la llave TOTP y los
/// códigos de emergencia de un solo uso.
/// </summary>
/// <remarks>
/// <para>
/// Los códigos de emergencia viven en una tabla aparte (<c>CodigosRecuperacion</c>). Cuando el
/// segundo factor se desactiva, se limpian la llave y el último paso del usuario y sus códigos
/// se borran, de modo que no queda nada huérfano.
/// </para>
/// </remarks>
public sealed class ServicioSegundoFactor
{
    /// <summary>Cuántos códigos de emergencia se entregan al activar el segundo factor.</summary>
    public const int CantidadCodigos = 10;

    /// <summary>
    /// Mensaje que se le muestra a un código incorrecto.
    /// </summary>
    public const string MensajeCodigoIncorrecto = "El código no es correcto.";

    private const int LongitudRecuperacion = 10;
    /// <summary>
    /// There are 32 symbols. With 10 positions that gives 32^10 = 2^50, about 1.1 × 10^15, possible
    /// codes.
    /// </summary>
    private const string AlfabetoRecuperacion = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Hasher de los códigos de emergencia.
    /// </summary>
    private static readonly PasswordHasher<CodigoRecuperacion> HasherCodigo = new();

    /// <summary>Solo se usa para comprobar la contraseña al desactivar: el hash nunca cambia.</summary>
    private static readonly PasswordHasher<Usuario> HasherUsuario = new();

    private readonly AppDbContext _db;
    private readonly ISecretProtector _protector;
    private readonly TimeProvider _reloj;

    public ServicioSegundoFactor(AppDbContext db, ISecretProtector protector, TimeProvider reloj)
    {
        _db = db;
        _protector = protector;
        _reloj = reloj;
    }

    /// <summary>Confirma la llave TOTP y activa el segundo factor. Entrega los códigos la única vez.</summary>
    public async Task<ResultadoSegundoFactor> ActivarAsync(int usuarioId, byte[] secreto, string codigo, IPAddress? ip, CancellationToken ct)
    {
        var usuario = await BuscarActivoAsync(usuarioId, ct);
        if (usuario == null)
        {
            return ResultadoSegundoFactor.Falla("Ese usuario ya no existe.");
        }

        if (usuario.SegundoFactorActivo)
        {
            return ResultadoSegundoFactor.Falla("El segundo factor ya está activo.");
        }

        // Activation checks the code against the supplied secret, before anything is stored. A
        // null last step means no earlier step is excluded.
        if (!Totp.Verificar(secreto, Normalizar(codigo), _reloj.GetUtcNow(), null, out var paso))
        {
            return ResultadoSegundoFactor.Falla(MensajeCodigoIncorrecto);
        }

        usuario.SecretoTotp = Proteger(secreto);
        usuario.SegundoFactorActivo = true;
        // The step that was just verified is stored, so that same code is checked against it at
        // the next login.
        usuario.UltimoPasoTotp = paso;

        // Removing the old codes, adding the new ones, the key and the log row are all committed
        // by one SaveChangesAsync. If it throws, none of them persist and no codes are returned.
        var codigos = await ReemplazarCodigosAsync(usuario, ct);
        Bitacora("Segundo factor activado", usuario.NombreUsuario, ip);
        await _db.SaveChangesAsync(ct);

        return ResultadoSegundoFactor.Ok(codigos);
    }

    /// <summary>
    /// Reemplaza los códigos de emergencia. Los de una copia perdida ya no sirven.
    /// </summary>
    public async Task<ResultadoSegundoFactor> RegenerarCodigosAsync(int usuarioId, IPAddress? ip, CancellationToken ct)
    {
        var usuario = await BuscarActivoAsync(usuarioId, ct);
        if (usuario == null)
        {
            return ResultadoSegundoFactor.Falla("Ese usuario ya no existe.");
        }

        if (!usuario.SegundoFactorActivo)
        {
            return ResultadoSegundoFactor.Falla("Activa el segundo factor antes de generar códigos.");
        }

        var codigos = await ReemplazarCodigosAsync(usuario, ct);
        Bitacora("Códigos de recuperación regenerados", usuario.NombreUsuario, ip);
        await _db.SaveChangesAsync(ct);

        return ResultadoSegundoFactor.Ok(codigos);
    }

    /// <summary>
    /// Desactiva el segundo factor a petición del propio usuario, que se confirma con su
    /// contraseña. No aplica si un administrador exige el segundo factor a ese usuario.
    /// </summary>
    public async Task<ResultadoSegundoFactor> DesactivarAsync(int usuarioId, string password, IPAddress? ip, CancellationToken ct)
    {
        var usuario = await BuscarActivoAsync(usuarioId, ct);
        if (usuario == null)
        {
            return ResultadoSegundoFactor.Falla("Ese usuario ya no existe.");
        }

        if (!usuario.SegundoFactorActivo)
        {
            return ResultadoSegundoFactor.Falla("El segundo factor no está activo.");
        }

        if (usuario.ExigirSegundoFactor)
        {
            return ResultadoSegundoFactor.Falla("Un administrador exige el segundo factor; no se puede desactivar.");
        }

        // A null or empty password is rejected before the hasher is called.
        if (string.IsNullOrEmpty(password) || HasherUsuario.VerifyHashedPassword(usuario, usuario.PasswordHash, password) == PasswordVerificationResult.Failed)
        {
            return ResultadoSegundoFactor.Falla("La contraseña no es correcta.");
        }

        await QuitarAsync(usuario, "Segundo factor desactivado", ip, ct);
        return ResultadoSegundoFactor.Ok(null);
    }

    /// <summary>
    /// Desactiva el segundo factor a petición de un administrador, por ejemplo cuando el
    /// dispositivo y los códigos se perdieron.
    /// </summary>
    public async Task<ResultadoSegundoFactor> QuitarAsync(int usuarioId, int actorId, IPAddress? ip, CancellationToken ct)
    {
        var usuario = await BuscarActivoAsync(usuarioId, ct);
        if (usuario == null)
        {
            return ResultadoSegundoFactor.Falla("Ese usuario ya no existe.");
        }

        var actor = await _db.Usuarios
            .Where(u => u.Id == actorId)
            .Select(u => new { u.NombreUsuario, u.Rol })
            .FirstOrDefaultAsync(ct);
        if (actor == null || actor.Rol != RolUsuario.Administrador)
        {
            return ResultadoSegundoFactor.Falla("Solo un administrador puede quitar el segundo factor.");
        }

        // The removal goes ahead if the factor is active or a key is still stored. It fails only
        // when both are already cleared. ExigirSegundoFactor is left unchanged by the removal.
        if (!usuario.SegundoFactorActivo && usuario.SecretoTotp == null)
        {
            return ResultadoSegundoFactor.Falla("El usuario no tiene segundo factor.");
        }

        await QuitarAsync(usuario, $"Segundo factor quitado por '{actor.NombreUsuario}'", ip, ct);
        return ResultadoSegundoFactor.Ok(null);
    }

    /// <summary>
    /// Cambia si se <em>exige</em> el segundo factor a ese usuario. Solo un administrador puede hacerlo.
    /// </summary>
    /// <remarks>
    /// La exigencia no depende del rol del usuario.
    /// </remarks>
    public async Task<ResultadoSegundoFactor> EstablecerExigidoAsync(int usuarioId, bool exigir, int actorId, IPAddress? ip, CancellationToken ct)
    {
        var usuario = await BuscarActivoAsync(usuarioId, ct);
        if (usuario == null)
        {
            return ResultadoSegundoFactor.Falla("Ese usuario ya no existe.");
        }

        var actor = await _db.Usuarios
            .Where(u => u.Id == actorId)
            .Select(u => new { u.NombreUsuario, u.Rol })
            .FirstOrDefaultAsync(ct);
        if (actor == null || actor.Rol != RolUsuario.Administrador)
        {
            return ResultadoSegundoFactor.Falla("Solo un administrador puede cambiar esta exigencia.");
        }

        // When nothing changes, success is returned without saving and without a log entry.
        if (usuario.ExigirSegundoFactor == exigir)
        {
            return ResultadoSegundoFactor.Ok(null);
        }

        usuario.ExigirSegundoFactor = exigir;
        var accion = exigir ? "Segundo factor exigido" : "Ya no se exige el segundo factor";
        Bitacora($"{accion} por '{actor.NombreUsuario}'", usuario.NombreUsuario, ip);
        await _db.SaveChangesAsync(ct);
        return ResultadoSegundoFactor.Ok(null);
    }

    /// <summary>
    /// Comprueba un código que puede ser de seis dígitos (autenticador) o de diez (emergencia),
    /// ya sea pegado con o sin guiones y en mayúsculas o minúsculas.
    /// </summary>
    public async Task<bool> VerificarCodigoAsync(Usuario usuario, string codigo, IPAddress? ip, CancellationToken ct)
    {
        var valor = Normalizar(codigo);
        var ahora = _reloj.GetUtcNow();

        // The case is chosen by length after normalization. Six characters go to TOTP, ten to the
        // recovery codes, and any other length, including a null or empty input, is rejected
        // without touching the database.
        var ok = valor.Length switch
        {
            6 => VerificarTotp(usuario, valor, ahora),
            LongitudRecuperacion => await UsarCodigoRecuperacionAsync(usuario, valor, ahora, ip, ct),
            _ => false,
        };

        if (ok)
        {
            // Nothing is saved on failure, so failed attempts leave no log entry. On success, the
            // new UltimoPasoTotp or UsadoUtc is written in the same save as the log row that
            // Bitacora queued.
            await _db.SaveChangesAsync(ct);
        }

        return ok;
    }

    private bool VerificarTotp(Usuario usuario, string codigo, DateTimeOffset ahora)
    {
        if (!usuario.SegundoFactorActivo || usuario.SecretoTotp == null)
        {
            return false;
        }

        byte[] secreto;
        try
        {
            secreto = Desproteger(usuario.SecretoTotp);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // El secreto no se puede leer: el código se da por incorrecto.
            return false;
        }

        if (!Totp.Verificar(secreto, codigo, ahora, usuario.UltimoPasoTotp, out var paso))
        {
            return false;
        }

        // Cada paso se usa una sola vez.
        usuario.UltimoPasoTotp = paso;
        return true;
    }

    private async Task<bool> UsarCodigoRecuperacionAsync(Usuario usuario, string codigo, DateTimeOffset ahora, IPAddress? ip, CancellationToken ct)
    {
        // Solo los que no se han usado: un código de emergencia es de un solo uso.
        var candidatos = await _db.CodigosRecuperacion
            .Where(c => c.UsuarioId == usuario.Id && c.UsadoUtc == null)
            .ToListAsync(ct);

        foreach (var candidato in candidatos)
        {
            // Any result other than Failed is accepted, including SuccessRehashNeeded. Each unused
            // code is checked in turn until one matches, so the cost grows with the number of
            // unused codes.
            if (HasherCodigo.VerifyHashedPassword(candidato, candidato.Hash, codigo) != PasswordVerificationResult.Failed)
            {
                // A code is marked used rather than deleted, and the query above skips it from
                // then on. It is persisted only by the caller's SaveChangesAsync.
                candidato.UsadoUtc = ahora.UtcDateTime;
                Bitacora("Código de recuperación usado", usuario.NombreUsuario, ip);
                return true;
            }
        }

        return false;
    }

    private async Task<Usuario?> BuscarActivoAsync(int usuarioId, CancellationToken ct)
    {
        // An inactive user is treated the same as one that does not exist.
        return await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId && u.Activo, ct);
    }

    private async Task QuitarAsync(Usuario usuario, string accion, IPAddress? ip, CancellationToken ct)
    {
        usuario.SecretoTotp = null;
        usuario.SegundoFactorActivo = false;
        usuario.UltimoPasoTotp = null;

        var codigos = await _db.CodigosRecuperacion
            .Where(c => c.UsuarioId == usuario.Id)
            .ToListAsync(ct);
        // All codes are removed, used and unused alike, so none remain for the user.
        _db.CodigosRecuperacion.RemoveRange(codigos);

        Bitacora(accion, usuario.NombreUsuario, ip);
        await _db.SaveChangesAsync(ct);
    }

    private async Task<List<string>> ReemplazarCodigosAsync(Usuario usuario, CancellationToken ct)
    {
        var anteriores = await _db.CodigosRecuperacion
            .Where(c => c.UsuarioId == usuario.Id)
            .ToListAsync(ct);
        // Used codes are removed here too. The removal is saved only when the caller calls
        // SaveChangesAsync.
        _db.CodigosRecuperacion.RemoveRange(anteriores);

        var codigos = new List<string>(CantidadCodigos);
        for (var i = 0; i < CantidadCodigos; i++)
        {
            var codigo = GenerarCodigo();
            // The record is created before hashing because HashPassword takes it as its first
            // argument.
            var registro = new CodigoRecuperacion { UsuarioId = usuario.Id };
            // The hash is taken of the normalized form, so a code typed with or without the
            // hyphen, in lower case or with spaces, matches what VerificarCodigoAsync passes in.
            registro.Hash = HasherCodigo.HashPassword(registro, Normalizar(codigo));
            _db.CodigosRecuperacion.Add(registro);
            codigos.Add(codigo);
        }

        return codigos;
    }

    private static string GenerarCodigo()
    {
        var caracteres = new char[LongitudRecuperacion];
        for (var i = 0; i < caracteres.Length; i++)
        {
            caracteres[i] = AlfabetoRecuperacion[RandomNumberGenerator.GetInt32(AlfabetoRecuperacion.Length)];
        }

        // Five characters, a hyphen, then five more, so an 11-character code is shown to the user.
        // Normalizar strips the hyphen back to 10, which is what the length switch in
        // VerificarCodigoAsync routes to the recovery path.
        return new string(caracteres, 0, 5) + "-" + new string(caracteres, 5, 5);
    }

    /// <summary>
    /// For example, " abcde-fghjk " becomes "ABCDEFGHJK". A null input becomes an empty string.
    /// </summary>
    private static string Normalizar(string? codigo)
        => (codigo ?? string.Empty).Trim().ToUpperInvariant().Replace("-", string.Empty).Replace(" ", string.Empty);

    /// <summary>
    /// The key is turned into Base64 because the protector works on strings. Desproteger reverses
    /// both steps in the opposite order.
    /// </summary>
    private string Proteger(byte[] secreto) => _protector.Protect(Convert.ToBase64String(secreto));

    private byte[] Desproteger(string valor) => Convert.FromBase64String(_protector.Unprotect(valor));

    /// <summary>
    /// This only adds the row to the context. It is written by the caller's SaveChangesAsync,
    /// together with the change it records.
    /// </summary>
    private void Bitacora(string accion, string nombreUsuario, IPAddress? ip)
    {
        // The logged name is capped at 64 characters. For example, a 70-character name keeps its
        // first 64.
        var nombre = nombreUsuario.Length > 64 ? nombreUsuario[..64] : nombreUsuario;
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
            Tipo = TipoEvento.Seguridad,
            Exito = true,
            Mensaje = $"{accion}; usuario '{nombre}'; IP {ip?.ToString() ?? "desconocida"}",
        });
    }
}
