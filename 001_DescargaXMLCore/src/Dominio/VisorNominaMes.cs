/*
 * Entity for one month of SAT Visor payroll figures per company and Ejercicio: the receipt count
 * and decimal totals, stamped with the UTC time of the query.
 */
namespace DescargaXML.Core.Dominio;

/// <summary>Detalle mensual de nómina del Visor SAT para una empresa y ejercicio.</summary>
public class VisorNominaMes
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Ejercicio { get; set; }
    public int Mes { get; set; }

    public int Comprobantes { get; set; }
    public decimal PagosSalarios { get; set; }
    public decimal PagosAsimilados { get; set; }
    public decimal Subsidio { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal IsrEnteradoSalarios { get; set; }
    public decimal IsrEnteradoAsimilados { get; set; }

    public DateTime ConsultadoUtc { get; set; }
}
