namespace DescargaXML.Core.Dominio;

/// <summary>El tipo de operación DIOT de un proveedor para uno de sus regímenes fiscales.</summary>
public class OperacionTerceroDiot
{
    public int Id { get; set; }
    public int TerceroDiotId { get; set; }
    public TerceroDiot? Tercero { get; set; }
    public string RegimenFiscal { get; set; } = "";
    public string TipoOperacion { get; set; } = "";

    public int? ModificadoPorId { get; set; }
    public DateTime? ModificadoUtc { get; set; }
}
