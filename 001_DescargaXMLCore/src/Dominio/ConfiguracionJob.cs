namespace DescargaXML.Core.Dominio;

public class ConfiguracionJob
{
    /// <summary>
    /// Default for UrlListaEfos. A new configuration starts pointing at this list.
    /// </summary>
    public const string UrlListaEfosPorOmision =
        "https://wu1agsprosta001.blob.core.windows.net/agsc-publicaciones/Datos_abiertos/Documents_AGAFF/Listado_completo_69-B.csv";

    /// <summary>
    /// Id defaults to 1, so a freshly built instance refers to the same single configuration row.
    /// </summary>
    public int Id { get; set; } = 1;
    /// <summary>
    /// Defaults: a run every 24 hours that looks back over a 2-day window.
    /// </summary>
    public int IntervaloHoras
    {
        get;
        set;
    } = 24;
    public int VentanaDias
    {
        get;
        set;
    } = 2;
    /// <summary>Patrón de nombre de archivo con el que se guardan los CFDI descargados.</summary>
    public string EstructuraNombreArchivo { get; set; } = "Uuid";
    /// <summary>
    /// No default; it stays null until it is set.
    /// </summary>
    public int? MesesConservarPdf
    {
        get;
        set;
    }
    /// <summary>
    /// Hour-of-day defaults for each scheduled job, between 6 and 9. DiaVisorSat is a day number
    /// defaulting to 1.
    /// </summary>
    public int HoraConstancia { get; set; } = 7;
    public int HoraOpinion { get; set; } = 7;
    public int HoraOpinionImss { get; set; } = 8;
    public int HoraDeclaraciones { get; set; } = 7;
    public int HoraDiot { get; set; } = 7;
    public int HoraAnual { get; set; } = 7;
    public int HoraContabilidadElectronica { get; set; } = 7;
    public int HoraPendientes { get; set; } = 6;
    public int HoraDespacho { get; set; } = 6;
    public int DiaVisorSat { get; set; } = 1;
    public int HoraVisorSat { get; set; } = 7;
    public int HoraBuzonTributario { get; set; } = 9;
    public DateTime ModificadoUtc { get; set; }
    public int? ModificadoPorUsuarioId { get; set; }
    /// <summary>Lista 69-B global. El lote diario lee esta URL y la confronta.</summary>
    public string UrlListaEfos { get; set; } = UrlListaEfosPorOmision;
    /// <summary>
    /// No initializer, so a new configuration has DiaPendientes = 0.
    /// </summary>
    public int DiaPendientes { get; set; }
    /// <summary>Última vez que se pidió (o sondeó) la lista 69-B. Nunca = nulo.</summary>
    public DateTime? EfosSolicitadaUtc { get; set; }

    /// <summary>Servidor de correo de salida (SMTP) para enviar los avisos de calendario locales.
    /// Vacío = envío desactivado.</summary>
    public string? CorreoServidor { get; set; }
    /// <summary>
    /// Port 587 is paired with StartTls by default. Changing one usually means checking the other.
    /// </summary>
    public int CorreoPuerto { get; set; } = 587;
    public SeguridadCorreo CorreoSeguridad { get; set; } = SeguridadCorreo.StartTls;
    /// <summary>Usuario de autenticación SMTP; si va vacío se usa la dirección del remitente.</summary>
    public string? CorreoUsuario { get; set; }
    /// <summary>Contraseña cifrada con el protector de datos.</summary>
    public string? CorreoPasswordCifrado { get; set; }
    public string? CorreoRemitente { get; set; }
    public string? UrlPublica { get; set; }

    public int HoraAvisos { get; set; } = 8;
}
