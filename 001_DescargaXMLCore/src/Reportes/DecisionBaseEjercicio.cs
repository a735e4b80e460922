namespace DescargaXML.Core.Reportes;

/// <summary>Decisión sobre la base con la que se valida un ejercicio.</summary>
/// <param name="Alias">La base elegida; null si el usuario debe elegirla.</param>
/// <param name="Candidatas">Las vigentes con saldos de ese ejercicio.</param>
/// <param name="Aviso">El aviso que explica la decisión; null si ella sola basta.</param>
public sealed record DecisionBaseEjercicio(
    string? Alias,
    IReadOnlyList<Servicios.BaseContableRevisada> Candidatas,
    AvisoEstados? Aviso)
{
    /// <summary>Hay más de una base con saldos y no lo explica nada: elegir.</summary>
    public bool HayQueElegir => Alias is null && Candidatas.Count > 1;
}
