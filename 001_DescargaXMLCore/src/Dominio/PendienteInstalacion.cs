/*
 * Entity for an install-wide pending item, followed from PrimeraVezUtc through ActualizadoUtc to
 * CerradoUtc.
 */
namespace DescargaXML.Core.Dominio;

/// <summary>Pendiente de la instalación entera, no de una empresa (servicios, certificado, correo...).</summary>
public class PendienteInstalacion
{
    public int Id { get; set; }
    public TipoPendiente Tipo { get; set; }
    /// <summary>
    /// Clave together with Tipo is unique only among rows with Estado 1, through the filtered index
    /// in Inicial.
    /// </summary>
    public string Clave { get; set; } = "";
    public SeveridadPendiente Severidad { get; set; }
    public string Motivo { get; set; } = "";
    public string Enlace { get; set; } = "";
    public EstadoPendiente Estado { get; set; }
    public DateTime PrimeraVezUtc { get; set; }
    public DateTime ActualizadoUtc { get; set; }
    public DateTime? CerradoUtc { get; set; }
    public string? MotivoCierre { get; set; }
}
