namespace DescargaXML.Web.Pages;

/// <summary>
/// Un dato de detalle de una tarjeta de la pantalla de resumen, con su enlace si lo lleva.
/// </summary>
/// <param name="Texto">El texto del detalle.</param>
/// <param name="Url">A dónde lleva el enlace; null si no enlaza.</param>
public sealed record DetalleTarjeta(string Texto, string? Url = null);
