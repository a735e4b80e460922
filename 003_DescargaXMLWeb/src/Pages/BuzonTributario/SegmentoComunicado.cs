namespace DescargaXML.Web.Pages.BuzonTributario;

/// <summary>Un tramo de una línea del comunicado: texto suelto, o liga cuando trae <see cref="Url"/>.</summary>
public sealed record SegmentoComunicado(string Texto, string? Url);
