/*
 * Loads the OAuth encryption and signing keys once per instance and caches them in a volatile
 * field. AsegurarAsync preloads them asynchronously, and Obtener returns the cached pair or loads
 * it synchronously. Both take the same one-slot semaphore and re-check the field, so concurrent
 * callers cause a single load. A failed load leaves the field null for a later retry.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Security;

namespace DescargaXML.Web.Mcp;

public sealed class ProveedorLlavesOAuthMcp
{
    private readonly IServiceScopeFactory _alcances;

    private readonly SemaphoreSlim _candado = new(1, 1);
    private volatile LlavesOAuth? _llaves;

    public ProveedorLlavesOAuthMcp(IServiceScopeFactory alcances) => _alcances = alcances;

    public async Task AsegurarAsync(CancellationToken ct)
    {
        if (_llaves is not null)
            return;
        await _candado.WaitAsync(ct);
        try
        {
            _llaves ??= await CargarAsync(ct);
        }
        finally
        {
            _candado.Release();
        }
    }

    public LlavesOAuth Obtener()
    {
        var actuales = _llaves;
        if (actuales is not null)
            return actuales;
        _candado.Wait();
        try
        {
            return _llaves ??= CargarAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            _candado.Release();
        }
    }

    private async Task<LlavesOAuth> CargarAsync(CancellationToken ct)
    {
        // A fresh async scope supplies the scoped database context for this one load, and
        // disposing the scope ends it.
        await using var alcance = _alcances.CreateAsyncScope();
        var sp = alcance.ServiceProvider;
        var servicio = new ServicioLlavesOAuth(
            sp.GetRequiredService<AppDbContext>(),
            sp.GetRequiredService<ISecretProtector>(),
            sp.GetRequiredService<TimeProvider>());
        return await servicio.ObtenerOCrearAsync(ct);
    }
}
