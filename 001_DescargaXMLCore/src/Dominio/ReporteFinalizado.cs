namespace DescargaXML.Core.Dominio;

/// <summary>Reporte finalizado de un periodo; mientras exista, los XML viejos del periodo se conservan.</summary>
public class ReporteFinalizado
{
    public int Id { get; set; }
    public string PeriodoClave { get; set; } = "";
}
