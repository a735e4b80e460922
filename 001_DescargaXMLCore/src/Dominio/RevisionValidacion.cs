namespace DescargaXML.Core.Dominio;

/// <summary>Marca de «revisado» que un usuario puso a un hallazgo de validación de un CFDI.</summary>
public class RevisionValidacion
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public string Clave { get; set; } = "";
    public int CfdiDescargadoId { get; set; }
    public CfdiDescargado? Cfdi { get; set; }
    public string Usuario { get; set; } = "";
    public DateTime RevisadoUtc { get; set; }
    public string? Comentario { get; set; }
}
