namespace DescargaXML.Web.Pages;

/// <summary>Una chinita de filtro aplicado.</summary>
/// <param name="Texto">El nombre del filtro y su valor: "Emisor: Ejemplo".</param>
/// <param name="UrlQuitar">La misma página sin ese filtro.</param>
public sealed record ChipFiltro(string Texto, string UrlQuitar);

/// <summary>Los datos de la franja de filtros aplicados.</summary>
/// <param name="Chips">Uno por filtro activo.</param>
/// <param name="Destino">Dónde está el panel de filtros.</param>
/// <param name="Activos">Cuántos filtros están activos.</param>
/// <param name="ConError">true si el panel de filtros trae avisos.</param>
/// <param name="UrlLimpiar">El resumen sin filtros, para "Limpiar filtros"; null si no hay ninguno
/// que quitar.</param>
public sealed record FiltrosResumenModel(
    IReadOnlyList<ChipFiltro> Chips, string Destino, int Activos, bool ConError, string? UrlLimpiar);
