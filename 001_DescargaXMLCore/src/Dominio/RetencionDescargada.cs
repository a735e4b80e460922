/*
 * Entity for one withholding CFDI of a company: who issued and received it, the months it covers,
 * its decimal totals, and the fields that follow its load state and its cancellation.
 */
namespace DescargaXML.Core.Dominio;

/// <summary>Un CFDI de Retenciones e Información de Pagos descargado para una empresa.</summary>
public class RetencionDescargada
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    /// <summary>
    /// A nullable lot id with no navigation property, unlike Empresa.
    /// </summary>
    public int? LoteRetencionesId { get; set; }

    public string Uuid { get; set; } = string.Empty;
    public TipoSolicitud Tipo { get; set; }
    public string RfcEmisor { get; set; } = string.Empty;
    public string? NombreEmisor { get; set; }
    public string RfcReceptor { get; set; } = string.Empty;
    public string? NombreReceptor { get; set; }
    public string? NumRegIdTribReceptor { get; set; }
    public DateTime FechaExpedicion { get; set; }
    public int Ejercicio { get; set; }
    /// <summary>
    /// MesInicial and MesFinal are month numbers within Ejercicio, stored as plain ints with no
    /// range check here.
    /// </summary>
    public int MesInicial { get; set; }
    public int MesFinal { get; set; }
    public string CveRetenc { get; set; } = string.Empty;
    public string? DescRetenc { get; set; }
    public decimal MontoTotalOperacion { get; set; }
    public decimal MontoTotalGravado { get; set; }
    public decimal MontoTotalExento { get; set; }
    public decimal MontoTotalRetenido { get; set; }
    public string Complementos { get; set; } = string.Empty;

    public bool EsCancelada { get; set; }
    public DateTime? FechaDeteccionCancelacionUtc { get; set; }

    /// <summary>
    /// The load fields are separate from EsCancelada, so a cancelled retention still keeps its own
    /// EstadoCarga, Intentos and UltimoError.
    /// </summary>
    public EstadoCfdi EstadoCarga { get; set; }
    public string? GuidDocumentAdd { get; set; }
    public DateTime? CargadoAddUtc { get; set; }
    public int Intentos { get; set; }
    public string? UltimoError { get; set; }

    public string RutaArchivo { get; set; } = string.Empty;
    public DateTime CreadoUtc { get; set; }
}
