namespace DescargaXML.Core.Dominio;

/// <summary>
/// Una obligación fiscal que el SAT declara en la constancia.
/// </summary>
public class ObligacionFiscal
{
    /// <summary>
    /// One row per obligation of a company. The constancia link is required, so every obligation
    /// comes from some constancia.
    /// </summary>
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <remarks>La última constancia que la menciona.</remarks>
    public int ConstanciaFiscalId { get; set; }
    public ConstanciaFiscal ConstanciaFiscal { get; set; } = null!;

    public string Descripcion { get; set; } = "";

    /// <summary>Desde cuándo la declara el SAT. Nulo cuando no se conoce.</summary>
    public DateOnly? FechaInicio { get; set; }

    /// <summary>Qué declaraciones exige. Nulo cuando no se reconoció.</summary>
    public FamiliaDeclaracion? Familia { get; set; }
}
