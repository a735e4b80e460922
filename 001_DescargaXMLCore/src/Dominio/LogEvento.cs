/*
 * One logged event with a UTC timestamp, type, success flag and message, optionally tied to a
 * company, a CFDI, a download batch or a retenciones batch.
 */
namespace DescargaXML.Core.Dominio;

public class LogEvento
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public int? EmpresaId { get; set; }
    public TipoEvento Tipo { get; set; }
    public bool Exito { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int? CfdiDescargadoId { get; set; }
    public int? LoteDescargaId { get; set; }

    /// <summary>El lote de retenciones al que toca el evento.</summary>
    public int? LoteRetencionesId { get; set; }
}
