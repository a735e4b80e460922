using System.Net;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Acceso;

/// <summary>
/// Resultado del primer paso de la entrada. Si el usuario tiene activado el segundo factor, el resultado
/// satisfactorio solo deja preparada la puerta del segundo paso: la cuenta no queda autenticada ahí.
/// </summary>
public sealed record ResultadoInicioSesion(Usuario? Usuario, MotivoFalloInicio? Motivo)
{
    /// <summary>
    /// Success depends only on whether a user is present, so a success never carries a reason and a
    /// failure never carries a user.
    /// </summary>
    public bool Exito => Usuario is not null;

    public static ResultadoInicioSesion Correcto(Usuario usuario) => new(usuario, null);

    public static ResultadoInicioSesion Fallo(MotivoFalloInicio motivo) => new(null, motivo);
}

/// <summary>
/// Segundo paso de la entrada: devuelve de una vez la cuenta válida y si la cuenta está bloqueada, para no
/// tener que volver a consultarla.
/// </summary>
public sealed record ResultadoSegundoPaso(Usuario? Usuario, bool Bloqueado);

/// <summary>
/// Reglas de intentos fallidos y bloqueo por cuenta: 5 intentos fallidos bloquean la cuenta 15 minutos. Solo
/// cuenta los fallos de la contraseña y del código de un usuario que existe.
/// </summary>
public sealed class ServicioInicioSesion
{
    /// <summary>Fallos acumulados antes de bloquear la cuenta.</summary>
    public const int MaximoFallos = 5;

    /// <summary>Minutos que dura el bloqueo de la cuenta tras agotar los intentos.</summary>
    public const int MinutosBloqueo = 15;

    /// <summary>Intentos fallidos desde una misma IP antes de bloquearla.</summary>
    public const int MaximoFallosIp = 20;

    /// <summary>Minutos que dura el bloqueo de una IP tras agotar sus intentos.</summary>
    public const int MinutosBloqueoIp = 15;

    private const int LongitudMaximaUsuarioBitacora = 64;

    public const string MensajeBloqueadoSegundoPaso =
        "Tu acceso se bloqueó por varios intentos fallidos. Contacta a tu administrador para que lo desbloquee.";

    public const string MensajeFallo =
        "Usuario o contraseña incorrectos. Después de varios intentos fallidos el acceso se bloquea 15 minutos.";

    private static readonly PasswordHasher<Usuario> Hasher = new();

    // Hash del que se verifica cuando el usuario ni siquiera existe, para gastar el mismo tiempo y que la
    // respuesta no delate si el nombre existe.
    private static readonly string HashRelleno = Hasher.HashPassword(new Usuario(), "relleno-sin-usuario");

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public ServicioInicioSesion(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>
    /// Una cuenta sigue bloqueada mientras tenga fecha de bloqueo y el reloj no haya alcanzado ese límite.
    /// </summary>
    public static bool EstaBloqueado(Usuario usuario, DateTime ahoraUtc) =>
        usuario.BloqueadoHastaUtc is { } hasta && hasta > ahoraUtc;

    /// <summary>
    /// Primer paso de la entrada: comprueba usuario activo y contraseña. Cuenta los intentos fallidos de la
    /// contraseña de un usuario que existe; los que se hacen contra un usuario que no existe quedan registrados
    /// pero sin tocar ningún contador. El llamador decide si corresponde registrar una sesión.
    /// </summary>
    public async Task<ResultadoInicioSesion> VerificarContrasenaAsync(
        string nombreUsuario, string password, IPAddress? ip, CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // An inactive account is not found here, so it gets the same response and log entry as a
        // name that doesn't exist.
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.NombreUsuario == nombreUsuario && u.Activo, ct);
        if (usuario is null)
        {
            VerificarRelleno(password);
            await RegistrarFalloAsync(nombreUsuario, "usuario inexistente", ip, ct);
            return ResultadoInicioSesion.Fallo(MotivoFalloInicio.UsuarioInexistente);
        }

        // The lock is checked before the password, so even the right password fails during a lock.
        // Attempts while locked don't add to the counter or move the deadline.
        if (EstaBloqueado(usuario, ahora))
        {
            // Verifying against the filler hash keeps a locked rejection about as slow as a real
            // password check.
            VerificarRelleno(password);
            return ResultadoInicioSesion.Fallo(MotivoFalloInicio.Bloqueado);
        }

        // Only Failed is rejected, so SuccessRehashNeeded is treated as a correct password.
        if (Hasher.VerifyHashedPassword(usuario, usuario.PasswordHash, password) == PasswordVerificationResult.Failed)
        {
            await AplicarFalloAsync(usuario, "contraseña incorrecta", ip, ahora, ct);
            return ResultadoInicioSesion.Fallo(MotivoFalloInicio.Contrasena);
        }

        return ResultadoInicioSesion.Correcto(usuario);
    }

    /// <summary>
    /// Vuelve a comprobar en el segundo paso que la cuenta sigue activa, que la contraseña no cambió durante la
    /// pausa (comparando su sello con el que se guardó al verificarla) y que la cuenta no está bloqueada.
    /// </summary>
    public async Task<Usuario?> ObtenerParaSegundoPasoAsync(int usuarioId, string? sello, CancellationToken ct)
    {
        var (usuario, _) = await EvaluarSegundoPasoAsync(usuarioId, sello, ct);
        return usuario;
    }

    /// <summary>
    /// Una sola lectura del usuario al confirmar el código, que devuelve a la vez si la cuenta es válida y si
    /// está bloqueada.
    /// </summary>
    public async Task<ResultadoSegundoPaso> EvaluarSegundoPasoAsync(int usuarioId, string? sello, CancellationToken ct)
    {
        var usuario = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuarioId && u.Activo, ct);
        // A missing or inactive account and a changed password hash all return null with Bloqueado
        // false, so the caller can't tell them apart. Locked is reported only for an account that
        // passes these checks.
        if (usuario is null || ServicioUsuarios.Sello(usuario.PasswordHash) != sello)
            return new ResultadoSegundoPaso(null, false);
        if (EstaBloqueado(usuario, _reloj.GetUtcNow().UtcDateTime))
            return new ResultadoSegundoPaso(null, true);
        return new ResultadoSegundoPaso(usuario, false);
    }

    /// <summary>
    /// Cuenta un fallo del código en el segundo paso con el mismo tope que el de la contraseña. Devuelve si el
    /// usuario acaba bloqueado.
    /// </summary>
    public async Task<bool> RegistrarFalloCodigoAsync(Usuario usuario, IPAddress? ip, CancellationToken ct)
    {
        return await AplicarFalloAsync(usuario, "código incorrecto", ip, _reloj.GetUtcNow().UtcDateTime, ct);
    }

    /// <summary>
    /// Cuenta un fallo y, si llega al tope de intentos, bloquea la cuenta y reinicia el contador. Devuelve si el
    /// usuario acaba bloqueado.
    /// </summary>
    private async Task<bool> AplicarFalloAsync(
        Usuario usuario, string motivo, IPAddress? ip, DateTime ahora, CancellationToken ct)
    {
        var bloqueo = false;
        // The counter is raised before the comparison, so the fifth consecutive failure is the one
        // that locks.
        usuario.IntentosFallidos++;
        Bitacora(exito: false, $"Inicio de sesión fallido: {motivo}", usuario.NombreUsuario, ip);
        if (usuario.IntentosFallidos >= MaximoFallos)
        {
            // A fifth failure at 10:00 UTC locks the account until 10:15 UTC.
            usuario.BloqueadoHastaUtc = ahora.AddMinutes(MinutosBloqueo);
            // The counter is reset when the lock starts, so five more failures are needed after it
            // expires.
            usuario.IntentosFallidos = 0;
            bloqueo = true;
            Bitacora(exito: false,
                $"Usuario bloqueado {MinutosBloqueo} minutos tras {MaximoFallos} intentos fallidos",
                usuario.NombreUsuario, ip);
        }
        // A single save stores the counter, the lock deadline and the log entries together.
        await _db.SaveChangesAsync(ct);
        return bloqueo;
    }

    /// <summary>Registra en la bitácora un intento fallido que no corresponde a ningún usuario concreto.</summary>
    public async Task RegistrarFalloAsync(string nombreCapturado, string motivo, IPAddress? ip, CancellationToken ct)
    {
        Bitacora(exito: false, $"Inicio de sesión fallido: {motivo}", nombreCapturado, ip);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Registra en la bitácora el bloqueo de una IP tras su cadena de intentos fallidos.</summary>
    public async Task RegistrarBloqueoIpAsync(string nombreCapturado, IPAddress? ip, CancellationToken ct)
    {
        Bitacora(exito: false,
            $"IP bloqueada {MinutosBloqueoIp} minutos tras {MaximoFallosIp} intentos fallidos",
            nombreCapturado, ip);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// El inicio de sesión concluye correcto. Deja limpios los contadores y el bloqueo y anota en la bitácora.
    /// </summary>
    public async Task RegistrarExitoAsync(Usuario usuario, IPAddress? ip, CancellationToken ct)
    {
        // Se relee la cuenta para limpiar el registro que sigue el contexto.
        var registrado = await _db.Usuarios.FirstOrDefaultAsync(u => u.Id == usuario.Id, ct);
        if (registrado is not null)
        {
            // Success clears both the counter and any remaining lock, so earlier failures don't
            // carry over to the next sign-in.
            registrado.IntentosFallidos = 0;
            registrado.BloqueadoHastaUtc = null;
        }
        Bitacora(exito: true, "Inicio de sesión correcto", usuario.NombreUsuario, ip);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Da forma constante al tiempo de respuesta cuando el usuario no existe, para que un atacante por red no
    /// pueda averiguar qué nombres son reales midiendo cuánto tarda el rechazo.
    /// </summary>
    private static void VerificarRelleno(string password) =>
        Hasher.VerifyHashedPassword(new Usuario(), HashRelleno, password);

    private void Bitacora(bool exito, string accion, string nombreCapturado, IPAddress? ip)
    {
        // Names longer than 64 characters are cut, so a 100-character name is logged as its first
        // 64 characters.
        var nombre = nombreCapturado.Length > LongitudMaximaUsuarioBitacora
            ? nombreCapturado[..LongitudMaximaUsuarioBitacora] : nombreCapturado;
        // The entry is only added to the context here. It is stored by the calling method's
        // SaveChangesAsync.
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
            Tipo = TipoEvento.Seguridad,
            Exito = exito,
            Mensaje = $"{accion}; usuario '{nombre}'; IP {ip?.ToString() ?? "desconocida"}",
        });
    }
}
