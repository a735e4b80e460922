namespace DescargaXML.Core.Reportes;

/// <summary>Rubro de una cuenta por su código agrupador; los de balance van primero, hasta Capital.</summary>
public enum RubroFinanciero
{
    ActivoCortoPlazo,
    ActivoLargoPlazo,
    PasivoCortoPlazo,
    PasivoLargoPlazo,
    Capital,
    Ingresos,
    Costos,
    Gastos,
    ResultadoFinanciamiento,
    SinClasificar
}
