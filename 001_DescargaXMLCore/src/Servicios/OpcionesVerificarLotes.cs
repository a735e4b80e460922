namespace DescargaXML.Core.Servicios;

/// <summary>
/// Opciones de la revisión de solicitudes al SAT que se quedaron sin lote de descarga.
/// </summary>
public sealed class OpcionesVerificarLotes
{
    /// <summary>
    /// Name of the configuration section for these options.
    /// </summary>
    public const string Seccion = "VerificarLotes";

    /// <summary>Días sin evolución después de los cuales un request sin lote se da por perdido.</summary>
    public int DiasSinRespuesta { get; set; } = 2;
}
