namespace DescargaXML.Core.Licencias;

/// <summary>Estado de la licencia contra el servidor central</summary>
public interface IEstadoLicencia
{
    /// <summary>Consulta el estado de la licencia</summary>
    Task<EstadoLicenciaActual> ObtenerEstadoAsync(CancellationToken ct);
}
