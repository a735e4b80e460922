namespace DescargaXML.Core.Dominio;

public class LoteDescarga
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public TipoSolicitud Tipo { get; set; }

    /// <summary>
    /// Both nullable. Several package ids share one string rather than a child table.
    /// </summary>
    public string? IdSolicitudSat { get; set; }
    public string? IdsPaquetesSat { get; set; }

    public EstadoLote Estado { get; set; }
    public OrigenLote Origen { get; set; }

    /// <summary>Sólo los vigentes, o sólo los cancelados. Nulo en las descargas normales.</summary>
    public EstadoComprobante? FiltroEstadoComprobante { get; set; }

    public ModalidadSolicitud Modalidad { get; set; }

    /// <summary>Solicitudes unitarias: el CFDI buscado.</summary>
    public string? UuidFolio { get; set; }

    public string? UltimoError { get; set; }
    public DateTime CreadoUtc { get; set; }
}
