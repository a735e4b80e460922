/*
 * One retenciones request for a company and date range, tracking the SAT request id, package ids,
 * batch state, origin and last error.
 */
namespace DescargaXML.Core.Dominio;

public class LoteRetenciones
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    public TipoSolicitud Tipo { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Unlike LoteDescarga, this filter is required rather than nullable.
    /// </summary>
    public EstadoComprobante FiltroEstadoComprobante { get; set; }

    public string? IdSolicitudSat { get; set; }
    public string? IdsPaquetesSat { get; set; }

    public EstadoLote Estado { get; set; }
    public OrigenLote Origen { get; set; }
    public string? UltimoError { get; set; }
    public DateTime CreadoUtc { get; set; }
}
