/*
 * Holds the report inputs: a cutoff date, an overdue start date twelve months back, a threshold
 * and company ids.
 */
namespace DescargaXML.Core.Reportes.Anticipos;
public sealed class ParametrosAnticipos
{
    public DateTime Corte { get; set; } = DateTime.Today;
    public DateTime InicioVencidos { get; set; } = DateTime.Today.AddMonths(-12);
    public decimal UmbralVencidos { get; set; }
    public HashSet<int> EmpresaIds { get; } = new();
}
