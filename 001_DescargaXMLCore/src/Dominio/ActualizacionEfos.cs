/*
 * Records one EFOS list refresh: when it ran, its data date, row count, outcome state, error text
 * and source.
 */
namespace DescargaXML.Core.Dominio;

public class ActualizacionEfos
{
    public int Id { get; set; }
    public DateTime FechaUtc { get; set; }
    public DateOnly? InformacionAl { get; set; }
    public int Registros { get; set; }
    public EstadoActualizacionEfos Estado { get; set; }
    public string? Error { get; set; }
    public OrigenActualizacionEfos Origen { get; set; }
}
