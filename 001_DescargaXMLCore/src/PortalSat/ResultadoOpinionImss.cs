namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Resultado de la consulta de la opinión del IMSS: el PDF descargado
/// con el texto ya extraído.
/// </summary>
/// <param name="Pdf">
/// Bytes del PDF de la opinión de cumplimiento.
/// </param>
/// <param name="TextoPdf">
/// Texto extraído del PDF con PdfPig. Es la fuente del dictamen.
/// </param>
/// <param name="PasoFallido">
/// No nulo cuando la consulta falló; indica el paso (1 = captcha OCR,
/// 2 = login IDC, 3 = opinión/PDF, -1 = excepción inesperada).
/// </param>
/// <param name="Mensaje">
/// Motivo del fallo. No nulo cuando <see cref="PasoFallido"/> no lo es.
/// </param>
/// <param name="BuzonSinActivar">
/// <c>true</c> cuando el login IDC fracasó porque el buzón del SAT aún
/// no está activado. Permite que el orquestador distinga ese
/// caso —en el que es razonable caer a la ruta web de rastreo IMSS— de
/// un fallo de paso 2 cualquiera o de un captcha inválido, donde no
/// tendría sentido.
/// </param>
public sealed record ResultadoOpinionImss(
    byte[] Pdf,
    string TextoPdf,
    int? PasoFallido,
    string Mensaje,
    bool BuzonSinActivar = false,
    string? CierreSesion = null)
{
    /// <summary>
    /// <c>true</c> cuando el PDF se obtuvo correctamente.
    /// </summary>
    public bool Exito => Pdf is not null;

    /// <summary>
    /// Exito depends only on Pdf, so pdf must not be null here. A null pdf would give a result that
    /// is neither a success nor has a failed step.
    /// </summary>
    public static ResultadoOpinionImss Ok(
        byte[] pdf, string textoPdf, string? cierreSesion = null)
        => new(pdf, textoPdf, null, null, false, cierreSesion);

    /// <summary>
    /// This leaves Pdf null, so Exito is false. The optional arguments come in a different order
    /// than in the constructor, so pass them by name.
    /// </summary>
    public static ResultadoOpinionImss Fallo(
        int paso, string mensaje, string? cierreSesion = null,
        bool buzonSinActivar = false)
        => new(null, null, paso, mensaje, buzonSinActivar, cierreSesion);
}
