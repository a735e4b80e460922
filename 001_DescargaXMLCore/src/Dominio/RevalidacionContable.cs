namespace DescargaXML.Core.Dominio;

/// <summary>
/// Una corrida que revisa contra el ADD qué CFDI y retenciones de la empresa ya están
/// indexados y encola los que faltan.
/// </summary>
public class RevalidacionContable
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public string Motivo { get; set; } = "";
    public int? SolicitadaPorUsuarioId { get; set; }
    public DateTime SolicitadaUtc { get; set; }
    public DateTime? IniciadaUtc { get; set; }
    public DateTime? TerminadaUtc { get; set; }
    public bool RepetirAlTerminar { get; set; }

    public int CfdiRevisados { get; set; }
    public int CfdiYaEstaban { get; set; }
    public int CfdiPorSubir { get; set; }
    public int RetencionesRevisadas { get; set; }
    public int RetencionesYaEstaban { get; set; }
    public int RetencionesPorSubir { get; set; }

    public string? Avisos { get; set; }
    public string? Error { get; set; }
}
