namespace DescargaXML.Core.Validaciones;

/// <summary>Quién revisó un hallazgo y cuándo.</summary>
public sealed record RevisionVista(string Usuario, DateTime RevisadoUtc, string? Comentario);

public sealed record HallazgoConRevision(HallazgoValidacion Hallazgo, RevisionVista? Revision);

/// <summary>
/// Hallazgos de una validación, cada uno con su revisión cuando la tiene.
/// </summary>
public sealed record ResultadoValidacion(
    IValidacionCfdi Validacion,
    bool SinConstancia,
    IReadOnlyList<HallazgoConRevision> Hallazgos)
{
    /// <summary>
    /// A finding is pending exactly when it has no revision, so these two lists split Hallazgos
    /// with no overlap.
    /// </summary>
    public IEnumerable<HallazgoConRevision> SinRevisar => Hallazgos.Where(h => h.Revision is null);
    public IEnumerable<HallazgoConRevision> Revisados => Hallazgos.Where(h => h.Revision is not null);
}
