using DescargaXML.Core.Mcp;

namespace DescargaXML.Core.Dominio;

/// <summary>
/// La configuración del MCP en la instalación.
/// </summary>
/// <remarks>
/// Una fila con id fijo.
/// </remarks>
public class ConfiguracionMcp
{
    public const int IdUnico = 1;

    /// <summary>
    /// Defaults to IdUnico, so a new instance already targets the single row.
    /// </summary>
    public int Id { get; set; } = IdUnico;

    /// <summary>
    /// The MCP starts off, since a bool defaults to false.
    /// </summary>
    public bool Encendido { get; set; }

    public string? UrlPublica { get; set; }

    /// <summary>
    /// La aceptación del aviso queda con quién la dio y cuándo.
    /// </summary>
    public int? AvisoAceptadoPorUsuarioId { get; set; }

    public DateTime? AvisoAceptadoUtc { get; set; }

    public PlataformasMcpPermitidas PlataformasPermitidas { get; set; }

    /// <summary>
    /// Las llaves de firma de los tokens OAuth, cifradas.
    /// </summary>
    public string? LlavesOAuthCifradas { get; set; }

    public DateTime ModificadoUtc { get; set; }
}
