namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface ISqlAgente
{
    /// <summary>
    /// Number of jobs running at the moment of the call.
    /// </summary>
    Task<int> ContarJobsEnCursoAsync(CancellationToken ct);
    Task<string> LeerCredencialAsync(CancellationToken ct);
    // Pide a SQL Server el respaldo y devuelve la ruta del archivo.
    Task<string> RespaldarAsync(string etiqueta, CancellationToken ct);
    /// <summary>
    /// rutaBak is a backup file path, such as one RespaldarAsync returned.
    /// </summary>
    Task RestaurarAsync(string rutaBak, CancellationToken ct);
    Task<long> TamanoBaseBytesAsync(CancellationToken ct);

    Task<bool> EsSysadminAsync(CancellationToken ct);
    /// <summary>
    /// May return null when no default folder is set.
    /// </summary>
    Task<string?> CarpetaRespaldoPredeterminadaAsync(CancellationToken ct);

    // Cuándo se solicitó el respaldo, null si no hay solicitud.
    Task<DateTimeOffset?> LeerSolicitudAsync(CancellationToken ct);
}
