namespace DescargaXML.Core.Dominio;

/// <summary>
/// Una base contable ligada a una empresa: el vínculo entre el despacho y ésa base
/// del cliente.
/// </summary>
public class EmpresaBaseContable
{
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    /// <summary>
    /// Required navigation. null! only silences the compiler, so this stays null until EF loads it
    /// or code sets it.
    /// </summary>
    public Empresa Empresa { get; set; } = null!;

    public string Alias { get; set; } = string.Empty;

    public string? GuidDslRegistrado { get; set; }

    public string? RfcRegistrado { get; set; }

    public bool EsDelAdd { get; set; }

    public OrigenBaseContable Origen { get; set; }

    public DateTime LigadaUtc { get; set; }

    public int? LigadaPorUsuarioId { get; set; }

    /// <summary>
    /// Null until the first review.
    /// </summary>
    public DateTime? UltimaRevisionUtc { get; set; }

    public EstadoBaseContable Estado { get; set; }

    public string? GuidDslVisto { get; set; }
}
