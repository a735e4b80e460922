namespace DescargaXML.Core.Dominio;

/// <summary>Un régimen fiscal leído de la constancia de situación fiscal.</summary>
public class RegimenConstancia
{
    public int Id { get; set; }
    public int ConstanciaFiscalId { get; set; }
    public ConstanciaFiscal? ConstanciaFiscal { get; set; }
    public string Clave { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public DateOnly FechaInicio { get; set; }
    public DateOnly? FechaFin { get; set; }
}
