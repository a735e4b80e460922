using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Llaves RSA del servidor OAuth interno del MCP: una firma los tokens y la otra cifra.
/// Se generan una sola vez y se guardan como PKCS#8 privado, cifradas con el protector de datos,
/// en ConfiguracionMcp.LlavesOAuthCifradas; las siguientes llamadas reutilizan las guardadas.
/// </summary>
public sealed class ServicioLlavesOAuth
{
    /// <summary>
    /// Abrir rejects any stored blob whose V differs from this value, so changing it makes the
    /// saved keys unreadable. They are not regenerated.
    /// </summary>
    public const int VersionFormato = 1;

    private const int BitsRsa = 2048;

    private readonly AppDbContext _db;
    private readonly ISecretProtector _protector;
    private readonly TimeProvider _reloj;

    public ServicioLlavesOAuth(AppDbContext db, ISecretProtector protector, TimeProvider reloj)
    {
        _db = db;
        _protector = protector;
        _reloj = reloj;
    }

    /// <summary>
    /// Stored keys win whenever the column holds text. Only an empty or null column leads to
    /// generating, protecting and trying to save a new pair.
    /// </summary>
    public async Task<LlavesOAuth> ObtenerOCrearAsync(CancellationToken ct)
    {
        var cifrado = await LeerColumnaAsync(ct);
        if (!string.IsNullOrEmpty(cifrado)) return Abrir(cifrado);

        var (llaves, contenido) = Generar();
        var nuevo = _protector.Protect(JsonSerializer.Serialize(contenido));

        // The new keys are returned only if this process's write landed. Otherwise the column was
        // filled by someone else.
        if (await GuardarSiVaciaAsync(nuevo, ct)) return llaves;

        // Otro proceso guardó sus llaves entre la lectura y la escritura. Se usan ESAS: las
        // generadas aquí se descartan.
        llaves.Firma.Dispose();
        llaves.Cifrado.Dispose();
        // Re-read after losing the race. If it is still empty here, neither our keys nor anyone
        // else's were saved.
        cifrado = await LeerColumnaAsync(ct);
        if (string.IsNullOrEmpty(cifrado))
            throw new InvalidOperationException(
                "No se pudieron guardar las llaves del servidor OAuth del MCP.");
        return Abrir(cifrado);
    }

    private async Task<string?> LeerColumnaAsync(CancellationToken ct) =>
        await _db.ConfiguracionesMcp
            .AsNoTracking()
            .Where(c => c.Id == 1)
            .Select(c => c.LlavesOAuthCifradas)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Guarda las llaves solo si la columna sigue vacía; devuelve false si otro proceso
    /// ya las había guardado.
    /// </summary>
    private async Task<bool> GuardarSiVaciaAsync(string cifrado, CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;

        // The emptiness check and the write run as one statement in the database, so two processes
        // cannot both fill the column. Null and "" both count as empty, matching the
        // string.IsNullOrEmpty test in ObtenerOCrearAsync.
        var escritas = await _db.ConfiguracionesMcp
            .Where(c => c.Id == 1 && (c.LlavesOAuthCifradas == null || c.LlavesOAuthCifradas == ""))
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.LlavesOAuthCifradas, cifrado)
                .SetProperty(c => c.ModificadoUtc, ahora), ct);
        if (escritas > 0) return true;

        // Cero filas escritas no es siempre "ya había llaves": también vale cuando la fila
        // aún no existe.
        if (await _db.ConfiguracionesMcp.AnyAsync(c => c.Id == 1, ct)) return false;

        var fila = new ConfiguracionMcp
        {
            Id = 1,
            LlavesOAuthCifradas = cifrado,
            ModificadoUtc = ahora,
        };
        _db.ConfiguracionesMcp.Add(fila);
        try
        {
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            // Detach the failed insert so a later SaveChanges on this context does not retry it.
            // The failure is treated as another process inserting row 1 first, so the conditional
            // update is tried again.
            _db.Entry(fila).State = EntityState.Detached;
            return await _db.ConfiguracionesMcp
                .Where(c => c.Id == 1 && (c.LlavesOAuthCifradas == null || c.LlavesOAuthCifradas == ""))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.LlavesOAuthCifradas, cifrado)
                    .SetProperty(c => c.ModificadoUtc, ahora), ct) > 0;
        }
    }

    /// <summary>
    /// La falla sale del protector o del formato. Las llaves guardadas no se sobrescriben
    /// al fallar la apertura.
    /// </summary>
    private LlavesOAuth Abrir(string cifrado)
    {
        try
        {
            var json = _protector.Unprotect(cifrado);
            var contenido = JsonSerializer.Deserialize<Contenido>(json);
            // A version mismatch ends in the same wrapped error as a decryption failure.
            if (contenido is null || contenido.V != VersionFormato)
                throw new InvalidOperationException("Formato de llaves desconocido.");

            return new LlavesOAuth(Importar(contenido.Firma), Importar(contenido.Cifrado));
        }
        catch (Exception e) when (e is CryptographicException or JsonException or FormatException or InvalidOperationException)
        {
            // Only the four caught types are wrapped; any other exception propagates unchanged.
            // The method never generates replacement keys.
            throw new InvalidOperationException(
                "No se pudieron abrir las llaves guardadas del servidor OAuth del MCP " +
                "(¿otra llave maestra?). No se sobrescriben: corrige la llave maestra o " +
                "borra ConfiguracionMcp.LlavesOAuthCifradas a propósito.",
                e);
        }
    }

    private static (LlavesOAuth Llaves, Contenido Contenido) Generar()
    {
        // Dos llaves distintas: una para firmar y otra para cifrar.
        var firma = RSA.Create(BitsRsa);
        var cifrado = RSA.Create(BitsRsa);
        var contenido = new Contenido(
            VersionFormato,
            Convert.ToBase64String(firma.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(cifrado.ExportPkcs8PrivateKey()));
        return (new LlavesOAuth(firma, cifrado), contenido);
    }

    private static RSA Importar(string pkcs8Base64)
    {
        var rsa = RSA.Create();
        // A malformed Base64 string throws FormatException, which Abrir catches.
        rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8Base64), out _);
        return rsa;
    }

    private sealed record Contenido(int V, string Firma, string Cifrado);
}
