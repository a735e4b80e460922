namespace DescargaXML.Core.Dominio;

/// <summary>
/// La última evaluación de los pendientes de la empresa.
/// </summary>
public class EvaluacionPendientes
{
    /// <summary>
    /// Keyed by EmpresaId, so each company has one row, which holds only its latest evaluation.
    /// </summary>
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    public DateTime UltimaUtc { get; set; }

    /// <summary>Si la evaluación se pudo completar.</summary>
    public bool Exito { get; set; }

    /// <summary>Por qué falló, si es que pasó.</summary>
    public string? Mensaje { get; set; }

    public FuentePendientes Fuente { get; set; }
}
