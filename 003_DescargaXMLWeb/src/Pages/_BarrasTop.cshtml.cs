namespace DescargaXML.Web.Pages;

/// <summary>Una serie del gráfico de barras: etiquetas en paralelo con sus importes y ligas.</summary>
public sealed record SerieTop(
    IReadOnlyList<string> Etiquetas,
    IReadOnlyList<decimal> Importes,
    IReadOnlyList<string> Ligas);
