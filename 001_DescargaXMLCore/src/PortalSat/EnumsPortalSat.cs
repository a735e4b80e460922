namespace DescargaXML.Core.PortalSat;

/// <summary>En qué estado quedó cada mes del plan de primera descarga</summary>
public enum EstadoPrimeraDescarga
{
    /// <summary>Todavía no le toca su turno</summary>
    Programado = 0,

    /// <summary>Ya se solicitó</summary>
    Solicitado = 1,

    /// <summary>Ya está en el almacén</summary>
    Hecho = 2,

    /// <summary>Falló</summary>
    Fallido = 3,

    /// <summary>El cliente lo pausó</summary>
    Pausado = 4
}

/// <summary>En qué estado está cada mes dentro de una solicitud</summary>
public enum EstadoMes
{
    /// <summary>Todavía no lo tocaba nadie</summary>
    Pendiente = 0,

    /// <summary>Es de la solicitud en curso pero todavía no le llega el turno</summary>
    EnCola = 1,

    /// <summary>Se está procesando ahora mismo</summary>
    EnProceso = 2,

    /// <summary>Listo el archivo</summary>
    Lista = 3,

    /// <summary>No se pudo bajar y se reintenta mañana</summary>
    FallidaReintentaManana = 4,

    /// <summary>Agotó los intentos de este mes</summary>
    FallidaSinIntentos = 5
}

/// <summary>Estado del mes dentro de una solicitud de opinión</summary>
public enum EstadoMesOpinion
{
    /// <summary>
    /// EstadoMes has a single Lista at 3; here the result splits into Positiva, Negativa and Otra
    /// (3 to 5), which pushes the failure states to 6 and 7.
    /// </summary>
    Pendiente = 0,
    EnCola = 1,
    EnProceso = 2,
    /// <summary>
    /// Same names as SentidoOpinion's members but numbered 3 to 5 instead of 1 to 3; map by name.
    /// </summary>
    Positiva = 3,
    Negativa = 4,
    Otra = 5,
    FallidaReintentaManana = 6,
    FallidaSinIntentos = 7,
    /// <summary>
    /// NoEvaluada comes after both failure states, at 8.
    /// </summary>
    NoEvaluada = 8,
    /// <summary>
    /// CorporativaActual and SinCorporativa (9 and 10) are the states in which the opinions page
    /// disables "Bajar ahora"; no service sets them yet.
    /// </summary>
    CorporativaActual = 9,
    SinCorporativa = 10
}

/// <summary>Bajada de la opinión de cumplimiento del IMSS</summary>
public interface IClienteBuzonImss
{
    /// <summary>Entra al portal del IMSS y se lleva la opinión de cumplimiento</summary>
    Task<ResultadoOpinionImss> DescargarOpinionImssAsync(
        Servicios.CredencialesEfirma credenciales, string rfc, CancellationToken ct);
}

/// <summary>Cliente del portal del SAT</summary>
public interface IClientePortalSat
{
    /// <summary>Baja la constancia de situación fiscal del RFC</summary>
    Task<ResultadoConstancia> DescargarConstanciaAsync(Servicios.CredencialesEfirma credenciales, string rfc, CancellationToken ct);

    /// <summary>Consulta la opinión del cumplimiento</summary>
    Task<ResultadoOpinion> DescargarOpinionAsync(Servicios.CredencialesEfirma credenciales, string rfc, CancellationToken ct);

    /// <summary>Consulta las declaraciones</summary>
    Task<ResultadoDeclaraciones> ConsultarDeclaracionesAsync(Servicios.CredencialesEfirma credenciales, string rfc, ConsultaDeclaraciones consulta, CancellationToken ct);

    /// <summary>Consulta la contabilidad electrónica</summary>
    Task<ResultadoContabilidad> ConsultarContabilidadAsync(Servicios.CredencialesEfirma credenciales, string rfc, ConsultaContabilidad consulta, CancellationToken ct);

    /// <summary>Consulta el Visor SAT</summary>
    Task<ResultadoVisor> ConsultarVisorAsync(Servicios.CredencialesEfirma credenciales, string rfc, ConsultaVisor consulta, CancellationToken ct);
}

/// <summary>Un tipo de documento que se descarga del portal</summary>
public interface IDocumentoPortalSat
{
    /// <summary>
    /// Each implementation declares the single document type it handles.
    /// </summary>
    Dominio.TipoDocumentoPortalSat Tipo { get; }

    /// <summary>Ejecuta un intento de descarga</summary>
    Task EjecutarIntentoAsync(int intentoId, CancellationToken ct);
}

/// <summary>Espera entre descargas del portal. Un stub en las pruebas la deja inerte</summary>
public interface IEsperaPortalSat
{
    Task EsperarAsync(TimeSpan duracion, CancellationToken ct);
}
