namespace DescargaXML.Core.Dominio;

/// <summary>Validación que una empresa tiene apagada.</summary>
public class ValidacionDesactivada
{
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public string Clave { get; set; } = "";
}
