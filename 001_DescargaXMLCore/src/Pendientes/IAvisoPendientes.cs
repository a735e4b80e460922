using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Lo que avisa la página cuando cambia el resultado de un cálculo de "Pendientes".
/// No vuelve a calcular nada: programa el trabajo en segundo plano y sale. Lo calcula
/// Hangfire, que ya reintenta si falla — por eso un problema momentáneo de Hangfire
/// no entorpece a quien descarga.
/// </summary>
public interface IAvisoPendientes
{
    /// <param name="empresaIds">Las empresas cuyo resultado cambió.</param>
    /// <param name="fuentes">Qué resultados de este cálculo siguen valiendo para esas empresas.</param>
    void Reevaluar(IEnumerable<int> empresaIds, FuentePendientes fuentes);

    /// <summary>
    /// Deja calculados los avisos de todas las empresas activas.
    /// </summary>
    void ReevaluarInstalacion() { }
}

/// <summary>
/// In-process memory of which companies already have a queued recalculation, and for which sources,
/// so repeated notices within the delay skip scheduling another job.
/// </summary>
public sealed class RegistroReevaluacionesProgramadas
{
    private readonly object _candado = new();
    private readonly Dictionary<int, Entrada> _programadas = [];

    /// <summary>
    /// Siguen valiendo las fuentes ya en cola, y vencen a más tardar cuando la fila ya no puede
    /// haberse capturado durante su ventana de espera.
    /// </summary>
    public bool YaEstanProgramadas(IReadOnlyList<int> empresaIds, FuentePendientes fuentes, DateTime ahoraUtc)
    {
        lock (_candado)
        {
            // Expired entries are dropped first so the dictionary keeps only companies whose job
            // has not yet become runnable.
            PurgarVencidas(ahoraUtc);

            // True only if every company is present and its queued sources include all requested
            // ones; for example, queued Cfdi40 does not cover Cfdi40 | Cfdi33.
            return empresaIds.All(id => _programadas.TryGetValue(id, out var a)
                && a.EjecutableUtc > ahoraUtc
                && (a.Fuentes & fuentes) == fuentes);
        }
    }

    public void Registrar(IReadOnlyList<int> empresaIds, FuentePendientes fuentes, DateTime ejecutableUtc)
    {
        lock (_candado)
            foreach (var id in empresaIds)
                _programadas[id] = new Entrada { Fuentes = fuentes, EjecutableUtc = ejecutableUtc };
    }

    private void PurgarVencidas(DateTime ahoraUtc)
    {
        foreach (var id in _programadas.Where(kv => kv.Value.EjecutableUtc <= ahoraUtc).Select(kv => kv.Key).ToList())
            _programadas.Remove(id);
    }

    private sealed class Entrada { public FuentePendientes Fuentes { get; set; } public DateTime EjecutableUtc { get; set; } }
}
