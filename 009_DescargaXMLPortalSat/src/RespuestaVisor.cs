namespace DescargaXML.PortalSat;

/// <summary>Qué respuesta del visor captura el <c>RecordarInicio</c> de cada trámite.</summary>
public enum RespuestaVisor
{
    /// <summary>
    /// Default value (0): nothing is captured.
    /// </summary>
    Ninguna,
    SessionData,
    Periodos,
    RfcAmpliado
}
