namespace DescargaXML.Web.Pages;

/// <summary>
/// El aviso de que ninguna fila pasa los filtros.
/// </summary>
/// <param name="BotonTexto">El texto del botón; null o "" si no lleva ninguno.</param>
/// <param name="BotonUrl">A dónde lleva el botón.</param>
public sealed record ListaVaciaModel(string Titulo, string Texto, string? BotonTexto, string? BotonUrl);
