namespace DescargaXML.Core.Licencias;

/// <summary>
/// Candado interno por <see cref="SemaphoreSlim"/> de un permiso. Serializa
/// los ciclos de la licencia. A diferencia de un <c>lock</c>, la espera puede
/// abortarse con el token de cancelación.
/// </summary>
public sealed class CandadoLicencia
{
    /// <summary>
    /// Initial and maximum count are both one, so only one cycle holds the lock at a time. A
    /// Release beyond the maximum would throw.
    /// </summary>
    private readonly SemaphoreSlim _semaforo = new(1, 1);

    /// <summary>
    /// Toma el candado y espera si otro ciclo lo tiene.
    /// Honra <paramref name="ct"/>: la espera termina con un
    /// <see cref="OperationCanceledException"/> al cancelarse. La liberación
    /// es idempotente: desechar dos veces el liberador solo libera una vez.
    /// </summary>
    public async Task<IDisposable> TomarAsync(CancellationToken ct)
    {
        // If ct is cancelled during the wait, no slot is taken and no releaser is returned, so
        // there is nothing to release.
        await _semaforo.WaitAsync(ct);
        return new Liberador(_semaforo);
    }

    private sealed class Liberador(SemaphoreSlim semaforo) : IDisposable
    {
        private int _liberado;

        public void Dispose()
        {
            // Only the first Dispose sees 0 and releases, even across threads. This keeps a double
            // dispose from raising the count.
            if (Interlocked.Exchange(ref _liberado, 1) == 0)
                semaforo.Release();
        }
    }
}
