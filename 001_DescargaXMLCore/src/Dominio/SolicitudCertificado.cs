namespace DescargaXML.Core.Dominio;

/// <summary>
/// Una orden que el panel le deja al servicio de certificados.
/// </summary>
public class SolicitudCertificado
{
    public int Id { get; set; }

    /// <summary>
    /// A new request defaults to Aplicar when no type is given.
    /// </summary>
    public TipoSolicitudCertificado Tipo { get; set; } = TipoSolicitudCertificado.Aplicar;

    public ModoCertificado? Modo { get; set; }

    // Null cuando no hay nada que pedir sobre el dominio.
    public string? Dominio { get; set; }
    /// <summary>
    /// Unlike ConfiguracionHttps, this has no default and stays 0 unless it is set.
    /// </summary>
    public int Puerto { get; set; }
    public string? Correo { get; set; }

    /// <summary>Va cifrado. Null si la solicitud no lo necesita.</summary>
    public string? PayloadCifrado { get; set; }

    /// <remarks>Quién pidió la orden: el usuario del panel, o el nombre del servicio en la revisión
    /// periódica.</remarks>
    public string SolicitadaPor { get; set; } = string.Empty;

    public DateTime CreadaUtc { get; set; }

    /// <summary>Null mientras no la ha abordado el servicio.</summary>
    public DateTime? AtendidaUtc { get; set; }

    public ResultadoCertificado? Resultado { get; set; }
    public string? Mensaje { get; set; }
}
