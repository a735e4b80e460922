namespace DescargaXML.Web.Pages.Reportes;

/// <summary>Tarjeta de cruce del dashboard (título, cifra, detalle y link).</summary>
public sealed record TarjetaCruce(string Titulo, string Cifra, string Detalle, string Url);
