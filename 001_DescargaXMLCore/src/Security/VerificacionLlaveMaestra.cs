using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Security;

/// <summary>
/// Cuenta las empresas activas cuya contraseña de e.firma cifrada ya no se
/// puede abrir con la clave maestra actual. El resultado se guarda en caché
/// durante <see cref="Vigencia"/>.
/// </summary>
public sealed class VerificacionLlaveMaestra
{
    private const string ClaveCache = "dx:verificacion-llave-maestra";
    /// <summary>
    /// Tiempo que se conserva en caché el último conteo.
    /// </summary>
    public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(10);

    private readonly AppDbContext _db;
    private readonly ISecretProtector _protector;
    private readonly IMemoryCache _cache;

    public VerificacionLlaveMaestra(
        AppDbContext db,
        ISecretProtector protector,
        IMemoryCache cache)
    {
        _db = db;
        _protector = protector;
        _cache = cache;
    }

    /// <summary>
    /// Cuántas empresas activas tienen un secreto guardado que no abre con la
    /// clave actual. 0 si todo abre como se esperaba.
    /// </summary>
    public async Task<int> EmpresasQueNoAbrenAsync(CancellationToken ct = default)
    {
        // A cached count, including 0, is served for up to Vigencia. A master-key change therefore
        // shows up only after the entry expires.
        if (_cache.TryGetValue(ClaveCache, out int abiertas)) return abiertas;

        // Inactive companies and companies with no stored password are excluded, so they never
        // count as failures.
        var tokens = await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa
                && e.PasswordLlaveCifrada != null
                && e.PasswordLlaveCifrada != "")
            .Select(e => e.PasswordLlaveCifrada)
            .ToListAsync(ct);

        var resultado = tokens.Count(NoAbre);
        // The expiration is absolute: the entry expires Vigencia after being set, however often it
        // is read.
        _cache.Set(ClaveCache, resultado, Vigencia);
        return resultado;
    }

    private bool NoAbre(string token)
    {
        try
        {
            _protector.Unprotect(token);
            return false;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Only CryptographicException counts as "does not open"; any other exception
            // propagates to the caller. With AesGcmSecretProtector, bad base64 and short tokens
            // also end up here.
            return true;
        }
    }
}
