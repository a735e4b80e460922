namespace DescargaXML.Core.Dominio;

/// <summary>Firma de una empresa sobre un periodo; mientras exista, los XML viejos del periodo se conservan.</summary>
public class EmpresaFirma
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public string? PeriodoClave { get; set; }
}
