using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Tokens personales de IA del SERVIDOR MCP.
///
/// Solo se guarda la huella del token (<see cref="TokenPersonalMcp.HuellaSha256"/>), junto con
/// su vencimiento y, si lo hay, el momento de su revocación.
/// </summary>
public sealed class ServicioTokensPersonalesMcp
{
    /// <summary>Aviso cuando el usuario no puede conectarse con IA.</summary>
    public const string MensajeSinPermiso = "El usuario no tiene permiso para conectarse con IA.";

    /// <summary>Todo token generado por el producto empieza por este prefijo.</summary>
    public const string Prefijo = "cak_";

    /// <summary>Vencimiento por omisión, en días.</summary>
    public const int DiasPorOmision = 90;

    /// <summary>
    /// Upper bound for dias. The default of 90 must stay within 1..DiasMaximo.
    /// </summary>
    public const int DiasMaximo = 365;

    /// <summary>
    /// Longer names are truncated, not rejected.
    /// </summary>
    public const int LongitudNombreMaxima = 80;

    /// <summary>"cak_" + 43 caracteres Base64Url sin relleno (32 bytes aleatorios).</summary>
    public const int LongitudToken = 47;

    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;

    public ServicioTokensPersonalesMcp(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        _reloj = reloj;
    }

    /// <summary>Huella SHA-256 en hexadecimal minúscula: la clave por la que se busca un token.</summary>
    public static string Huella(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Forma esperada del token: longitud, prefijo y alfabeto Base64Url. Un token que no la
    /// cumple se rechaza sin consultar la BD.
    /// </summary>
    public static bool TieneFormaValida(string? token)
    {
        if (token is null) return false;
        // 32 bytes give 44 Base64 characters ending in one '='. Trimmed, that is 43, and with the
        // 4-character prefix, 47.
        if (token.Length != LongitudToken) return false;
        // Ordinal comparison, so only the exact lowercase prefix matches, whatever the culture.
        if (!token.StartsWith(Prefijo, StringComparison.Ordinal)) return false;

        // 43 caracteres Base64Url sin relleno: letras, dígitos, '-' y '_'.
        foreach (var c in token.AsSpan(Prefijo.Length))
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') return false;
        return true;
    }

    /// <summary>
    /// Crea un token y guarda solo su huella: el valor claro que devuelve es lo único que lo
    /// acredita y no hay forma de recuperarlo después (se muestra una vez y se copia).
    /// El usuario debe existir, estar activo y poder conectarse con IA.
    /// </summary>
    /// <exception cref="InvalidOperationException"><paramref name="dias"/> o el nombre están fuera de rango, o el usuario no tiene permiso.</exception>
    public async Task<(string ValorClaro, TokenPersonalMcp Fila)> GenerarAsync(
        int usuarioId, string nombre, int? dias, CancellationToken ct)
    {
        // A null dias means the default. Zero or a negative value is rejected, not defaulted.
        var duracion = dias ?? DiasPorOmision;
        if (duracion < 1 || duracion > DiasMaximo)
            throw new InvalidOperationException(
                $"El vencimiento debe estar entre 1 y {DiasMaximo} días.");

        // Trim before the empty check, so a whitespace-only name is rejected. Truncation applies
        // to the trimmed text.
        nombre = (nombre ?? "").Trim();
        if (nombre.Length == 0) throw new InvalidOperationException("Escribe un nombre para reconocer el token.");
        if (nombre.Length > LongitudNombreMaxima) nombre = nombre[..LongitudNombreMaxima];

        // El aviso no distingue el motivo a propósito.
        if (!await _db.Usuarios.AnyAsync(
                u => u.Id == usuarioId && u.Activo && u.PuedeConectarIa, ct))
            throw new InvalidOperationException(MensajeSinPermiso);

        // 32 bytes from a cryptographic generator. The result is always 47 characters and passes
        // TieneFormaValida.
        var valorClaro = Prefijo + Base64Url(RandomNumberGenerator.GetBytes(32));
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Example: created at 10:00 with 90 days, the token counts as Vencido from exactly 10:00
        // on day 90, because Estado uses <=.
        var fila = new TokenPersonalMcp
        {
            UsuarioId = usuarioId,
            Nombre = nombre,
            HuellaSha256 = Huella(valorClaro),
            CreadoUtc = ahora,
            VenceUtc = ahora.AddDays(duracion),
        };
        _db.TokensPersonalesMcp.Add(fila);
        await _db.SaveChangesAsync(ct);
        return (valorClaro, fila);
    }

    /// <summary>Estado actual de un token frente a un reloj dado.</summary>
    public static EstadoTokenPersonal Estado(TokenPersonalMcp token, DateTime ahoraUtc)
    {
        // Revocation is checked first, so a token that is both revoked and expired reports
        // Revocado.
        if (token.RevocadoUtc is not null) return EstadoTokenPersonal.Revocado;
        if (token.VenceUtc <= ahoraUtc) return EstadoTokenPersonal.Vencido;
        return EstadoTokenPersonal.Vigente;
    }

    /// <summary>Todos los tokens, de uno o de todos los usuarios, vigentes o no; el más nuevo primero.</summary>
    public async Task<List<TokenPersonalMcp>> ListarAsync(
        int? usuarioId, bool soloVigentes, CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        var consulta = _db.TokensPersonalesMcp
            .AsNoTracking()
            .Include(t => t.Usuario)
            .AsQueryable();

        if (usuarioId is { } uid) consulta = consulta.Where(t => t.UsuarioId == uid);
        // Same boundary as Estado: vigente only while VenceUtc is strictly after now.
        if (soloVigentes) consulta = consulta.Where(t => t.RevocadoUtc == null && t.VenceUtc > ahora);

        // Id breaks ties between tokens created at the same instant, keeping the order stable.
        return await consulta.OrderByDescending(t => t.CreadoUtc).ThenByDescending(t => t.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Revoca de inmediato. Idempotente — un token ya revocado no es un error. Solo lo puede
    /// revocar su dueño, o un administrador activo.
    /// Devuelve false si no existe o el actor no puede tocarlo.
    /// </summary>
    public async Task<bool> RevocarAsync(int tokenId, int actorId, CancellationToken ct)
    {
        var token = await _db.TokensPersonalesMcp.FirstOrDefaultAsync(t => t.Id == tokenId, ct);
        if (token is null) return false;

        // The owner may revoke their own token without any Activo or role check.
        if (token.UsuarioId != actorId)
        {
            var esAdmin = await _db.Usuarios.AnyAsync(
                u => u.Id == actorId && u.Activo && u.Rol == RolUsuario.Administrador, ct);
            // A missing token and a forbidden actor both return false, so callers cannot tell them
            // apart.
            if (!esAdmin) return false;
        }

        // An already revoked token keeps its original RevocadoUtc, and nothing is written.
        if (token.RevocadoUtc is null)
        {
            token.RevocadoUtc = _reloj.GetUtcNow().UtcDateTime;
            await _db.SaveChangesAsync(ct);
        }
        return true;
    }

    /// <summary>
    /// Standard Base64 to Base64Url: drop '=' padding, '+' becomes '-', '/' becomes '_'. This is
    /// the alphabet TieneFormaValida accepts.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
