namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Resultado de la descarga de la CSF. Puede contener error.
/// </summary>
/// <param name="Pdf">Bytes del PDF, null si no se descargó.</param>
/// <param name="PasoFallido">Número del paso que falló, null si no falló.</param>
/// <param name="Mensaje">Detalle del fallo, null si no falló.</param>
/// <param name="CierreSesion">Informe del cierre de sesión, null si no lo hay.</param>
public sealed record ResultadoConstancia(
    byte[]? Pdf,
    int? PasoFallido,
    string? Mensaje,
    string? CierreSesion = null)
{
    /// <summary>
    /// Success depends only on Pdf being set; Fallo always leaves it null, so a failed result can
    /// still carry a session-close report.
    /// </summary>
    public bool Exito => Pdf is not null;

    public static ResultadoConstancia Ok(byte[] pdf, string? cierreSesion = null) =>
        new(pdf, null, null, cierreSesion);

    public static ResultadoConstancia Fallo(int paso, string mensaje, string? cierreSesion = null) =>
        new(null, paso, mensaje, cierreSesion);
}
