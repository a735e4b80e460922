/*
 * Caches the full accounting catalog per alias in an IMemoryCache for five minutes, asking the
 * reader only on a miss.
 */
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Catálogo contable completo en caché, por alias de contabilidad.
/// </summary>
public static class CatalogoContableEnCache
{
    public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Trimming and lowercasing make " Conta1 " and "conta1" share the key
    /// "catalogo-contable:conta1".
    /// </summary>
    public static string Clave(string alias) => "catalogo-contable:" + alias.Trim().ToLowerInvariant();

    public static async Task<CatalogoContableCompleto> CatalogoCompletoAsync(
        this ILectorContabilidad lector, IMemoryCache cache, string alias, CancellationToken ct)
    {
        var clave = Clave(alias);
        // A cached null counts as a miss and is fetched again.
        if (cache.TryGetValue(clave, out CatalogoContableCompleto? catalogo) && catalogo is not null) return catalogo;
        var nuevo = await lector.CatalogoCompletoAsync(alias, ct);
        // Expiry counts from this write, and two concurrent misses may both fetch and overwrite.
        cache.Set(clave, nuevo, Vigencia);
        return nuevo;
    }
}
