using Hangfire;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Qué empresas se están actualizando ahora mismo, para la página y para no programar dos veces
/// el mismo cálculo.
/// </summary>
public sealed class RegistroActualizacionesPendientes
{
    /// <summary>
    /// El trabajo nunca avisa cuando termina (el cálculo y el aviso son dos escrituras a base de
    /// datos y no van en una transacción conjunta): la reserva vence sola y basta con que cubra
    /// el peor caso, holgado.
    /// </summary>
    public static readonly TimeSpan Vida = TimeSpan.FromHours(2);

    private readonly object _candado = new();
    /// <summary>
    /// Company id to the UTC start of its reservation. Liberar removes an entry; otherwise it stays
    /// and simply stops counting after Vida.
    /// </summary>
    private readonly Dictionary<int, DateTime> _reservas = [];

    /// <summary>
    /// Reserva todas las empresas, o ninguna: si pudiera tomar algunas y no otras, el clic
    /// anunciaría una actualización que no existe.
    /// </summary>
    public bool IntentarReservar(IReadOnlyCollection<int> empresaIds, DateTime ahoraUtc)
    {
        lock (_candado)
        {
            // All ids are checked before any is written, which is what makes the reservation
            // all-or-nothing.
            if (empresaIds.Any(id => Vigente(id, ahoraUtc))) return false;
            // A reservation taken at 10:00 UTC still counts until just before 12:00.
            foreach (var id in empresaIds) _reservas[id] = ahoraUtc;
            return true;
        }
    }

    public void Liberar(int empresaId)
    {
        lock (_candado) _reservas.Remove(empresaId);
    }

    public bool EnCurso(int empresaId, DateTime ahoraUtc)
    {
        lock (_candado) return Vigente(empresaId, ahoraUtc);
    }

    private bool Vigente(int empresaId, DateTime ahoraUtc)
        => _reservas.TryGetValue(empresaId, out var desde) && ahoraUtc - desde < Vida;
}

public sealed class ServicioActualizacionPendientes
{
    /// <summary>
    /// Lo que ve la página cuando alguien aprieta el botón mientras otro ya actualiza: este
    /// cálculo concentra varios, y dejar al botón mudo haría creer que no pasó nada. Se compara
    /// la cadena exacta, no solo "ok", para no mostrársela a quien la recibe por otros medios
    /// (la reserva llega a estar ocupada por una reevaluación automática y no solo por un clic).
    /// </summary>
    public const string YaEnProceso = "Ya hay una actualización en proceso.";

    private readonly IBackgroundJobClient _jobs;
    private readonly RegistroActualizacionesPendientes _registro;
    private readonly TimeProvider _reloj;

    public ServicioActualizacionPendientes(IBackgroundJobClient jobs,
        RegistroActualizacionesPendientes registro, TimeProvider reloj)
    {
        _jobs = jobs;
        _registro = registro;
        _reloj = reloj;
    }

    public ResultadoAccion Solicitar(IReadOnlyList<int> empresaIds)
    {
        // Deduplicated so the count in the message counts each company once.
        var ids = empresaIds.Distinct().OrderBy(x => x).ToArray();
        if (ids.Length == 0)
            return new ResultadoAccion(false, "No hay empresas activas para actualizar.");

        // Reserved before enqueueing, so two simultaneous clicks cannot both enqueue a job.
        if (!_registro.IntentarReservar(ids, _reloj.GetUtcNow().UtcDateTime))
            return new ResultadoAccion(false, YaEnProceso);

        try
        {
            // Enqueued to run now, unlike the automatic notice, which waits Retraso.
            _jobs.Enqueue<EvaluacionPendientesJob>(
                j => j.EjecutarManualAsync(ids, CancellationToken.None));
        }
        catch (Exception)
        {
            // Si no pudo entrar al trabajo, no puede quedar la empresa reservada para siempre.
            foreach (var id in ids) _registro.Liberar(id);
            return new ResultadoAccion(false, "No se pudo iniciar la actualización. Intenta de nuevo.");
        }

        return new ResultadoAccion(true, ids.Length == 1
            ? "Se está actualizando la empresa. La página se recarga sola."
            : $"Se están actualizando {ids.Length} empresas. La página se recarga sola.");
    }

    public bool EnCurso(IEnumerable<int> empresaIds)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // True if any of the companies still holds a live reservation.
        return empresaIds.Any(id => _registro.EnCurso(id, ahora));
    }
}
