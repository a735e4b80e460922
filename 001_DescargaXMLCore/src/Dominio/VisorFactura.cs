/*
 * Entity holding one SAT Visor row. A company, Ejercicio, Mes and Sentido can have several rows,
 * told apart by TipoComprobante and the grouping strings. The counts and decimal amounts are
 * stored as read; nothing here derives one from another.
 */
namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un renglón del Visor SAT de facturas: lo emitido o recibido de un mes, agrupado como lo
/// entrega el SAT (régimen, método de pago, grupos de forma de pago y uso, marcas).
/// </summary>
public class VisorFactura
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Ejercicio { get; set; }
    public int Mes { get; set; }
    public SentidoVisor Sentido { get; set; }
    public string TipoComprobante { get; set; } = "";

    /// <summary>
    /// The grouping fields default to "" rather than null, so an absent group compares as empty
    /// text.
    /// </summary>
    public string RegimenFiscal { get; set; } = "";
    public string MetodoPago { get; set; } = "";
    public string GrupoFormaPago { get; set; } = "";
    public string GrupoUso { get; set; } = "";
    public string MarcaPodebi { get; set; } = "";
    public string MarcaDecreto { get; set; } = "";

    public int CfdiVigentes { get; set; }
    public int CfdiCancelados { get; set; }

    public decimal SubTotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal SubTotalNeto { get; set; }
    public decimal Total { get; set; }
    public decimal RetIsr { get; set; }
    public decimal RetIva { get; set; }
    public decimal RetIeps { get; set; }
    public decimal TrasIva { get; set; }
    public decimal TrasIvaTasa08 { get; set; }
    public decimal TrasIvaTasa16 { get; set; }
    public decimal TrasIeps { get; set; }
    public decimal BaseIva08 { get; set; }
    public decimal BaseIva16 { get; set; }
    public decimal BaseIva0 { get; set; }
    public decimal IvaExento { get; set; }
    public decimal IvaNoObjeto { get; set; }
    public decimal BaseIeps { get; set; }
    public decimal ImportePagado { get; set; }
    public decimal BaseIvaPodebi { get; set; }
    public decimal BaseIvaDecreto { get; set; }

    /// <summary>
    /// The SAT dates are optional DateOnly values, while ConsultadoUtc is the required UTC time of
    /// the query.
    /// </summary>
    public DateOnly? FechaCorteSat { get; set; }
    public DateOnly? FechaGeneracionSat { get; set; }
    public DateTime ConsultadoUtc { get; set; }
}
