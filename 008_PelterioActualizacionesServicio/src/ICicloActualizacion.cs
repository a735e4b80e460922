namespace Pelterio.Actualizaciones.Servicio;

/// <summary>Lo que el servicio llama en cada período y entre períodos.</summary>
public interface ICicloActualizacion
{
    Task EjecutarAsync(CancellationToken ct);

    Task<bool> HaySolicitudNuevaAsync(CancellationToken ct);

    bool ReanudarSiPendiente();
}
