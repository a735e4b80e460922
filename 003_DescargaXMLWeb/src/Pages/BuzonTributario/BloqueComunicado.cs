namespace DescargaXML.Web.Pages.BuzonTributario;

/// <summary>Un párrafo o una lista de viñetas del cuerpo de un comunicado.</summary>
public sealed record BloqueComunicado(bool EsLista, IReadOnlyList<string> Lineas);
