namespace DescargaXML.Core.Dominio;

/// <summary>Bitácora permanente: una por cada RFC eliminado en el sistema.</summary>
public class EliminacionEmpresa
{
    /// <summary>
    /// Rfc and RazonSocial are kept as text with no link to Empresa, because the entry outlives the
    /// deleted company.
    /// </summary>
    public int Id { get; set; }
    public string Rfc { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public DateTime EliminadaUtc { get; set; }
    public int PorUsuarioId { get; set; }

    /// <summary>
    /// El nombre del archivo de respaldo. Nulo si el respaldo no pudo hacerse.
    /// </summary>
    public string? ArchivoRespaldo { get; set; }

    /// <summary>Resumen breve de qué se borró —el conteo por tabla.</summary>
    public string? Detalle { get; set; }
}
