namespace DescargaXML.Instalador.Ventana;

/// <summary>Dónde está cada paso del asistente en la barra lateral.</summary>
public enum EstadoPaso
{
    /// <summary>
    /// This is the zero value, so a new step starts as Pendiente.
    /// </summary>
    Pendiente,
    Actual,
    Hecho
}
