/*
 * Keeps the installation license state in one row, with JSON payloads, an encrypted credential,
 * and timestamps for renewals, grace and warnings.
 */
namespace DescargaXML.Core.Dominio;

/// <summary>La licencia de la instalación: una sola fila.</summary>
public class LicenciaInstalacion
{
    /// <summary>
    /// The fixed Id of the single license row.
    /// </summary>
    public const int IdUnico = 1;

    public int Id { get; set; }

    public string? SobreJson { get; set; }

    public string? CredencialCifrada { get; set; }

    public string? RegistroJson { get; set; }

    public DateTime? ReferenciaFirmadaUtc { get; set; }

    public long FuncionamientoTicks { get; set; }

    public DateTime? InicioGraciaUtc { get; set; }

    public int? RechazoServidor { get; set; }

    public DateTime? UltimaRenovacionUtc { get; set; }

    public DateTime? UltimoIntentoUtc { get; set; }

    public string? UltimoError { get; set; }

    public string? AvisosEnviados { get; set; }

    public DateTime? VencimientoAvisado { get; set; }
}
