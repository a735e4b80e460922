namespace DescargaXML.Core.Dominio;

/// <summary>
/// Cada vez que se generan pólizas de una empresa — es lo que queda grabado de lo que se
/// despachó (patrón <see cref="GeneracionAltas"/>).
/// </summary>
public class GeneracionPoliza
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;
    public int UsuarioId { get; set; }
    public DateTime FechaUtc { get; set; }

    /// <summary>Servicios o Industrial</summary>
    public string Base { get; set; } = string.Empty;

    /// <summary>
    /// Counts for the run. The UUIDs in Cfdis belong to the generated pólizas, never to the
    /// rejected ones.
    /// </summary>
    public int Polizas { get; set; }
    public int Rechazadas { get; set; }

    /// <summary>Los UUID de los CFDI de las pólizas generadas.</summary>
    public List<GeneracionPolizaCfdi> Cfdis { get; set; } = new();
}

/// <summary>
/// One CFDI UUID per row, attached to its run through GeneracionId.
/// </summary>
public class GeneracionPolizaCfdi
{
    public int Id { get; set; }
    public int GeneracionId { get; set; }
    public GeneracionPoliza Generacion { get; set; } = null!;
    public string Uuid { get; set; } = string.Empty;
}
