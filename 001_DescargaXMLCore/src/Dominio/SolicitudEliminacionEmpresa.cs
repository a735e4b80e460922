namespace DescargaXML.Core.Dominio;

public class SolicitudEliminacionEmpresa
{
    public int Id { get; set; }
    /// <summary>
    /// Rfc is copied onto the request, so reading it does not depend on loading the company.
    /// </summary>
    public int EmpresaId { get; set; }
    public string Rfc { get; set; } = string.Empty;
    public DateTime SolicitadaUtc { get; set; }
    public int SolicitadaPorUsuarioId { get; set; }
    public EstadoEliminacionEmpresa Estado { get; set; }

    /// <summary>Detalle del error si terminó en Fallida.</summary>
    public string? Mensaje { get; set; }

    /// <summary>Respaldo que crea el sistema; nulo si no hubo respaldo previo.</summary>
    public int? RespaldoManualId { get; set; }
    /// <summary>
    /// Null until the request finishes, whether it succeeds or ends in Fallida.
    /// </summary>
    public DateTime? TerminadaUtc { get; set; }

    /// <summary>
    /// Estado <c>Activa</c> de la empresa al hacer la solicitud.
    /// </summary>
    public bool EmpresaActivaAntes { get; set; }
}
