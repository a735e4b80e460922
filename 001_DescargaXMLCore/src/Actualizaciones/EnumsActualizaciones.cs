namespace DescargaXML.Core.Actualizaciones;

/// <summary>Estado del servicio del actualizador en el servidor</summary>
public enum EstadoServicioActualizador
{
    /// <summary>No está instalado</summary>
    NoInstalado = 0,

    /// <summary>Está instalado pero detenido</summary>
    Detenido = 1,

    /// <summary>Está corriendo</summary>
    Corriendo = 2
}

/// <summary>Cómo le fue al pedirle al servidor central las actualizaciones de la licencia</summary>
public enum EstadoConsulta
{
    /// <summary>
    /// Zero is SinLicencia, so an unset value reads as no license rather than Lista.
    /// </summary>
    SinLicencia = 0,
    SinConexion = 1,
    Rechazada = 2,
    Lista = 3
}
