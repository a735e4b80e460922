namespace DescargaXML.Core.Servicios;

/// <summary>
/// Resultado de pedir al SAT el <b>descargo</b> de CFDIs.
/// </summary>
/// <param name="SinInformacion">
/// La solicitud quedó en CERO ("Solicitud sin información"): el periodo era válido y el SAT aceptó el
/// folio, pero <b>no hay nada que descargar</b>. No es un error: es el estado final, y la RFC ya
/// contada. Se devuelve como resultado —no como excepción— para que <b>no active el enfriamiento de
/// la RFC</b> ni cuente como fallo de autenticación.
/// </param>
public sealed record ResultadoSolicitud(
    bool Exito,
    string? IdSolicitud,
    string Mensaje,
    bool CuotaExcedida,
    bool SinInformacion = false);
