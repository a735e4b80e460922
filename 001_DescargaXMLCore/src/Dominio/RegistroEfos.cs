/*
 * Holds one RFC's entry in the EFOS list: its current Situacion plus, for each of four stages, the
 * SAT and DOF office numbers and publication dates. PublicacionDeSituacion picks the date pair
 * that matches Situacion, and FechaSituacion reduces that pair to one date, preferring DOF.
 */
namespace DescargaXML.Core.Dominio;

public class RegistroEfos
{
    public int Id { get; set; }
    public string Rfc { get; set; } = "";
    public string Nombre { get; set; } = "";
    public SituacionEfos Situacion { get; set; }

    /// <summary>
    /// Columns for stages other than the current Situacion are kept, but the date methods ignore
    /// them.
    /// </summary>
    public string? PresuntoOficioSat { get; set; }
    public DateOnly? PresuntoPublicacionSat { get; set; }
    public string? PresuntoOficioDof { get; set; }
    public DateOnly? PresuntoPublicacionDof { get; set; }
    public string? DesvirtuadoOficioSat { get; set; }
    public DateOnly? DesvirtuadoPublicacionSat { get; set; }
    public string? DesvirtuadoOficioDof { get; set; }
    public DateOnly? DesvirtuadoPublicacionDof { get; set; }
    public string? DefinitivoOficioSat { get; set; }
    public DateOnly? DefinitivoPublicacionSat { get; set; }
    public string? DefinitivoOficioDof { get; set; }
    public DateOnly? DefinitivoPublicacionDof { get; set; }
    public string? SentenciaOficioSat { get; set; }
    public DateOnly? SentenciaPublicacionSat { get; set; }
    public string? SentenciaOficioDof { get; set; }
    public DateOnly? SentenciaPublicacionDof { get; set; }

    /// <summary>Las fechas de publicación (SAT y DOF) de la situación actual.</summary>
    public (DateOnly? Sat, DateOnly? Dof) PublicacionDeSituacion()
    {
        // Any Situacion outside these four stages falls to the default arm and yields (null,
        // null).
        return Situacion switch
        {
            SituacionEfos.Presunto => (PresuntoPublicacionSat, PresuntoPublicacionDof),
            SituacionEfos.Definitivo => (DefinitivoPublicacionSat, DefinitivoPublicacionDof),
            SituacionEfos.Desvirtuado => (DesvirtuadoPublicacionSat, DesvirtuadoPublicacionDof),
            SituacionEfos.SentenciaFavorable => (SentenciaPublicacionSat, SentenciaPublicacionDof),
            _ => (null, null)
        };
    }

    /// <summary>La fecha de la situación: la de DOF si la hay; si no, la del SAT.</summary>
    public DateOnly? FechaSituacion()
    {
        var (sat, dof) = PublicacionDeSituacion();
        // If Sat is set and Dof is null, this returns Sat; if both are set, it returns Dof; if
        // both are null, it returns null.
        return dof ?? sat;
    }
}
