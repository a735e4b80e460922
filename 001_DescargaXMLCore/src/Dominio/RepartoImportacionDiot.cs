namespace DescargaXML.Core.Dominio;

/// <summary>
/// El reparto del «IVA efectivamente pagado en la importación» del mes entre los códigos
/// de la DIOT, por base contable.
/// </summary>
public class RepartoImportacionDiot
{
    /// <summary>
    /// Several rows sharing EmpresaId, BaseContable, Anio and Mes together split that month's
    /// import VAT across codes.
    /// </summary>
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <summary>La base contable donde se acumuló el IVA de importación.</summary>
    public string BaseContable { get; set; } = "";

    public int Anio { get; set; }

    public int Mes { get; set; }

    /// <summary>El código al que se asigna este IVA.</summary>
    public string CodigoProveedor { get; set; } = "";

    /// <summary>El monto de IVA efectivamente pagado en la importación asignado a ese código.</summary>
    public decimal Iva { get; set; }

    public int? ModificadoPorId { get; set; }
    public DateTime ModificadoUtc { get; set; }
}
