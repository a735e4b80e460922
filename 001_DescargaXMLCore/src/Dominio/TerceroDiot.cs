/*
 * Entity holding one supplier's DIOT data per company and RFC, with its operations in Operaciones
 * and who last changed it.
 */
namespace DescargaXML.Core.Dominio;

/// <summary>Los datos DIOT que se capturaron para un proveedor (por RFC) de la empresa.</summary>
public class TerceroDiot
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public string Rfc { get; set; } = "";

    public TipoTerceroDiot Tipo { get; set; }
    public RegionTasa8? Region { get; set; }
    public string? NumIdFiscal { get; set; }
    public string? NombreExtranjero { get; set; }
    public string? Pais { get; set; }
    public string? Jurisdiccion { get; set; }
    /// <summary>
    /// Defaults to "01" when nothing is captured.
    /// </summary>
    public string EfectosFiscales { get; set; } = "01";

    public int? ModificadoPorId { get; set; }
    public DateTime? ModificadoUtc { get; set; }

    public List<OperacionTerceroDiot> Operaciones { get; set; } = new();
}
