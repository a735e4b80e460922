namespace DescargaXML.Core.Dominio;

/// <summary>
/// El estado del acceso seguro, para que la pantalla muestre el resumen sin volver a preguntarle
/// nada al servicio de certificados.
/// </summary>
public class ConfiguracionHttps
{
    /// <summary>Solo hay un acceso web, así que solo hay un renglón.</summary>
    public const int IdUnico = 1;

    public const int PuertoPorOmision = 8443;

    /// <summary>
    /// This defaults to IdUnico, so a new instance always points at the single row.
    /// </summary>
    public int Id { get; set; } = IdUnico;

    // Lo que se pidió, para poder reanudar y para mostrarlo en la ficha.
    public string? Dominio { get; set; }
    /// <summary>
    /// This starts at PuertoPorOmision.
    /// </summary>
    public int Puerto { get; set; } = PuertoPorOmision;
    public string? Correo { get; set; }
    public DateTime ModificadoUtc { get; set; }

    /// <summary>Null antes de la primera solicitud.</summary>
    public ModoCertificado? Modo { get; set; }

    // Lo que el archivo trae, para el resumen de la pantalla.
    public bool Activo { get; set; }

    public string? HuellaAplicada { get; set; }

    public string? Emisor { get; set; }
    public DateTime? VenceUtc { get; set; }

    // Resultado del último intento, sea aplicar o renovar.
    public ResultadoCertificado? UltimoResultado { get; set; }
    public string? UltimoMensaje { get; set; }
    public DateTime? UltimoIntentoUtc { get; set; }

    public DateTime? UltimaRevisionUtc { get; set; }

    /// <summary>
    /// These are nullable bools, so null is a third state separate from false and true.
    /// </summary>
    public bool? TsPlusDetectado { get; set; }
    public string? TsPlusArchivo { get; set; }
    public string? TsPlusDominio { get; set; }
    public string? TsPlusHuella { get; set; }
    public DateTime? TsPlusVenceUtc { get; set; }
    public bool TsPlusRequiereContrasena { get; set; }
    public string? ContrasenaTsPlusCifrada { get; set; }

    public bool? Puerto80Libre { get; set; }
    public string? Puerto80Ocupado { get; set; }
    public string? PuertosOcupados { get; set; }
}
