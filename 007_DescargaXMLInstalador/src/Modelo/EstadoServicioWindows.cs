namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// Estado de un servicio en la consola de administración de Windows.
/// </summary>
public enum EstadoServicioWindows
{
    NoExiste,
    Detenido,
    Corriendo,
    /// <summary>
    /// Start or stop is still pending, so wait before acting on it.
    /// </summary>
    EnTransicion
}
