using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.CargaManual;

/// <summary>Lo que se leyó de un documento del portal SAT (o se capturó a mano); lo no leído queda en null.</summary>
public sealed class DatosDocumento
{
    public TipoDocumentoCargado? Tipo { get; set; }
    public string? Rfc { get; set; }
    public DateTime? Fecha { get; set; }
    public string? Folio { get; set; }
    public int? Periodo { get; set; }
    public int? Ejercicio { get; set; }

    // Opiniones de cumplimiento.
    public SentidoOpinion? Sentido { get; set; }
    public string? ValorSentido { get; set; }

    // Declaraciones.
    public TipoDocumentoDeclaracion? DocumentoDeclaracion { get; set; }
    public string? TipoDeclaracion { get; set; }
    public string? NumeroOperacion { get; set; }
    public string? LineaCaptura { get; set; }
    public decimal? ImporteACargo { get; set; }

    // Acuses de contabilidad electrónica.
    public TipoAcuseContabilidad? TipoAcuse { get; set; }
    public EstatusEnvioContabilidad? Estatus { get; set; }
    public string? TipoEnvio { get; set; }
    public TipoArchivoContabilidad? TipoArchivo { get; set; }
    public string? Motivo { get; set; }
    public string? NombreArchivo { get; set; }
}
