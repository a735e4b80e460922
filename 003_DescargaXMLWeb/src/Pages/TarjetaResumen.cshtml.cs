namespace DescargaXML.Web.Pages;

/// <summary>
/// La tarjeta resumen de la pantalla de Resumen: un título, las cifras y los datos de detalle.
/// </summary>
/// <param name="Titulo">El del periodo.</param>
/// <param name="Cifras">Los datos a la derecha, en el orden en que se leen.</param>
/// <param name="Detalle">Los datos de detalle, ya en su orden.</param>
/// <param name="Aviso">El mensaje de las tarjetas que no tienen nada atrás; null el resto.</param>
public sealed record TarjetaResumen(
    string Titulo,
    IReadOnlyList<CifraTarjeta> Cifras,
    IReadOnlyList<DetalleTarjeta> Detalle,
    string? Aviso = null);
