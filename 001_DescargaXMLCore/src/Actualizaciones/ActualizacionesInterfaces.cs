namespace DescargaXML.Core.Actualizaciones;

/// <summary>Consulta el estado de actualizaciones al servidor central</summary>
public interface IConsultaActualizaciones
{
    /// <summary>Pide al servidor el estado de actualizaciones de la licencia</summary>
    Task<ConsultaActualizaciones> ConsultarAsync(CancellationToken ct);

    /// <summary>Aprueba una actualización</summary>
    Task<ResultadoAprobacion> AprobarAsync(string version, CancellationToken ct);
}

/// <summary>Lee el estado del servicio del actualizador</summary>
public interface ILectorServicioActualizador
{
    /// <summary>
    /// Synchronous, unlike the other members here; returns NoInstalado, Detenido or Corriendo.
    /// </summary>
    EstadoServicioActualizador Leer();
}

/// <summary>Registra la solicitud de una versión</summary>
public interface IRegistroSolicitud
{
    /// <summary>
    /// The version travels as a plain string, with no parsing at this boundary.
    /// </summary>
    Task RegistrarAsync(string version, CancellationToken ct);
}
