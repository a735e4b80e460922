/*
 * Holds the outcome of the opinion download: either the PDF with its status, value and folio, or
 * the failed step and message, each optionally with a session-close report.
 */
namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Resultado de la descarga de la opinión. Puede contener error.
/// </summary>
public sealed record ResultadoOpinion(
    byte[]? Pdf,
    string? Estatus,
    string? Valor,
    string? Folio,
    int? PasoFallido,
    string? Mensaje,
    string? CierreSesion = null)
{
    /// <summary>
    /// Success depends only on Pdf, so a result built directly with a null Pdf counts as a failure
    /// even without PasoFallido.
    /// </summary>
    public bool Exito => Pdf is not null;

    public static ResultadoOpinion Ok(byte[] pdf, string estatus, string valor, string folio, string? cierreSesion = null) =>
        new(pdf, estatus, valor, folio, null, null, cierreSesion);

    /// <summary>
    /// Pdf stays null here, which makes Exito false.
    /// </summary>
    public static ResultadoOpinion Fallo(int paso, string mensaje, string? cierreSesion = null) =>
        new(null, null, null, null, paso, mensaje, cierreSesion);
}
