namespace DescargaXML.Core.Dominio;

/// <summary>Una generación de altas de una empresa.</summary>
public class GeneracionAltas
{
    /// <summary>
    /// One row per run for a company. The RFC codes assigned in that run are its Codigos children.
    /// </summary>
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;
    public int UsuarioId { get; set; }
    public DateTime FechaUtc { get; set; }

    /// <summary>Servicios o Industrial</summary>
    public string Base { get; set; } = string.Empty;

    /// <summary>Nombre del paso, como sale en el Excel del despacho</summary>
    public string Paso { get; set; } = string.Empty;

    public List<GeneracionAltasCodigo> Codigos { get; set; } = new();
}
