namespace DescargaXML.Core.Dominio;

/// <summary>Acumulado anual de nómina que muestra el Visor SAT para una empresa y ejercicio.</summary>
public class VisorNominaAnual
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public int Ejercicio { get; set; }

    /// <summary>La empresa no tiene rol de patrón en el ejercicio: no hay nómina.</summary>
    public bool NoAplica { get; set; }
    public DateTime ConsultadoUtc { get; set; }
    public DateOnly? ActualizadoSat { get; set; }

    public decimal TotalSalarios { get; set; }
    public decimal TotalAsimilados { get; set; }
    public decimal TotalExento { get; set; }
    public decimal SubsidioCausado { get; set; }
    public decimal SubsidioEntregado { get; set; }
    public int TrabajadoresSalarios { get; set; }
    public int TrabajadoresAsimilados { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal IsrEnterado { get; set; }
    public int? MesInicial { get; set; }
    public int? MesFinal { get; set; }

    public int? ArchivoDetalleMensualId { get; set; }
    public ArchivoAlmacen? ArchivoDetalleMensual { get; set; }

    /// <summary>PDF del detalle mensual descargado que todavía falta guardar en el almacén.</summary>
    public byte[]? PdfDetalleMensualPorGuardar { get; set; }
}
