namespace DescargaXML.Web.Pages;

/// <summary>
/// Una cifra de la tarjeta de resumen: nº de XML, kilos o suma de importes.
/// </summary>
/// <param name="Texto">La cifra ya formateada.</param>
/// <param name="Etiqueta">El dato que acompaña a la cifra; null si no lleva.</param>
public sealed record CifraTarjeta(string Texto, string? Etiqueta = null);
