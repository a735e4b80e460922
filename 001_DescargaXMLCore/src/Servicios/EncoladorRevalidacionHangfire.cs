using Hangfire;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Encolador de la revalidacion contable con Hangfire: encola
/// <see cref="RevalidacionContableJob"/>. Enqueue es fire-and-forget.
/// </summary>
public sealed class EncoladorRevalidacionHangfire : IEncoladorRevalidacionContable
{
    private readonly IBackgroundJobClient _jobs;

    public EncoladorRevalidacionHangfire(IBackgroundJobClient jobs) => _jobs = jobs;

    /// <summary>
    /// The id is stored as the job argument; the caller cannot await or cancel the queued job.
    /// </summary>
    public void Encolar(int revalidacionId) =>
        _jobs.Enqueue<RevalidacionContableJob>(j =>
            j.EjecutarAsync(revalidacionId, CancellationToken.None));
}
