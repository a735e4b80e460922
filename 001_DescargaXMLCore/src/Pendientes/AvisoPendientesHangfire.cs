using DescargaXML.Core.Dominio;
using Hangfire;

namespace DescargaXML.Core.Pendientes;

public sealed class AvisoPendientesHangfire : IAvisoPendientes
{
    private readonly IBackgroundJobClient _jobs;
    private readonly RegistroReevaluacionesProgramadas _registro;
    private readonly TimeProvider _reloj;

    /// <summary>
    /// Compensa el orden que Hangfire da a jobs relacionados que caen en el mismo milisegundo:
    /// el cálculo lee la lista de CFDI, y el ya programado la capturó cuando no estaba el que
    /// llegó justo después. El objetivo no es evitar tráfico, sino que el segundo cálculo se
    /// encuentre con el anterior ya hecho.
    /// </summary>
    public static readonly TimeSpan Retraso = TimeSpan.FromMinutes(1);

    public AvisoPendientesHangfire(IBackgroundJobClient jobs,
        RegistroReevaluacionesProgramadas registro, TimeProvider reloj)
    {
        _jobs = jobs;
        _registro = registro;
        _reloj = reloj;
    }

    public void Reevaluar(IEnumerable<int> empresaIds, FuentePendientes fuentes)
    {
        // Deduplicated and sorted so the registry check and the job arguments see the same set.
        var ids = empresaIds.Distinct().OrderBy(x => x).ToArray();
        if (ids.Length == 0) return;
        // With no sources there is nothing to recalculate.
        if (fuentes == FuentePendientes.Ninguna) return;

        var ahoraUtc = _reloj.GetUtcNow().UtcDateTime;

        // Varias descargas seguidas de una misma empresa no deben acumular trabajos.
        if (_registro.YaEstanProgramadas(ids, fuentes, ahoraUtc)) return;

        try
        {
            _jobs.Schedule<EvaluacionPendientesJob>(
                j => j.EjecutarAsync(ids, fuentes, CancellationToken.None), Retraso);
            // Recorded only after Schedule succeeds, so a failed schedule leaves no entry and the
            // next notice tries again.
            _registro.Registrar(ids, fuentes, ahoraUtc.Add(Retraso));
        }
        catch (Exception)
        {
            // Hangfire fuera de servicio no puede impedir que se guarde un expediente.
            // El siguiente movimiento reanuda la evaluación; además Hangfire reintenta.
        }
    }

    public void ReevaluarInstalacion()
    {
        try
        {
            // Not checked against the registry: every call schedules another installation-wide
            // job.
            _jobs.Schedule<EvaluacionPendientesJob>(
                j => j.EjecutarInstalacionAsync(CancellationToken.None), Retraso);
        }
        catch (Exception)
        {
            // Hangfire puede estar caído. Se intentará cuando cambie algún expediente.
        }
    }
}
