namespace DescargaXML.Core.BuzonTributario;

/// <summary>
/// Un renglón de la tabla del BUZÓN (Notificaciones o Comunicados).
/// </summary>
/// <param name="Folio">Folio COMPLETO del SAT.</param>
/// <param name="Autoridad">Autoridad que lo emite.</param>
/// <param name="Acto">Acto de notificación o comunicado.</param>
/// <param name="Fecha">Fecha de la tabla, null si el SAT la dejó vacía.</param>
public sealed record RenglonBuzon(
    string Folio,
    string Autoridad,
    string Acto,
    DateOnly? Fecha);

/// <summary>
/// Los PDFs de UN folio: el aviso, el documento del acto y el acuse.
/// </summary>
/// <param name="Folio">Folio al que pertenecen.</param>
/// <param name="Aviso">Aviso, null si no se logró bajar.</param>
/// <param name="Acto">El comunicado o notificación, null si no se logró bajar.</param>
/// <param name="Acuse">El acuse, null si no se logró bajar.</param>
/// <param name="MotivoAviso">Por qué no se generó el PDF del aviso (null si se generó).</param>
/// <param name="MotivoActo">Por qué no se generó el PDF del acto (null si se generó).</param>
/// <param name="MotivoAcuse">Por qué no se pudo descargar el acuse (null si se descargó).</param>
public sealed record PdfsBuzon(
    string Folio,
    byte[]? Aviso,
    byte[]? Acto,
    byte[]? Acuse,
    string? MotivoAviso = null,
    string? MotivoActo = null,
    string? MotivoAcuse = null);

/// <summary>
/// Qué descargar y desde cuándo.
/// </summary>
/// <param name="Desde">Fecha a partir de la cual se consultan los avisos.</param>
/// <param name="YaGuardados">Documentos ya bajados antes, por folio.</param>
public sealed record ConsultaBuzon(
    DateOnly Desde,
    IReadOnlyDictionary<string, DocumentosBuzon> YaGuardados);

/// <summary>
/// Resultado de consultar el buzón y extraer sus tablas.
/// </summary>
/// <param name="PendientesSat">Número de pendientes que indica el SAT, null si no se leyó.</param>
/// <param name="PorAbrir">Renglones que siguen pendientes.</param>
/// <param name="Notificados">Renglones ya atendidos.</param>
/// <param name="Pdfs">Los PDFs por folio; vacío si no hubo nada.</param>
/// <param name="HtmlComunicados">Página de comunicados, null si no se leyó.</param>
/// <param name="PidioFirmarEn">Paso en el que se pidió firmar, null si no se pidió.</param>
/// <param name="FalloNotificaciones">Por qué falló la búsqueda de notificaciones, null si no falló.</param>
/// <param name="FalloComunicados">Por qué falló la búsqueda de comunicados, null si no falló.</param>
/// <param name="PasoFallido">Paso en el que falló la consulta, null si tuvo éxito.</param>
/// <param name="Mensaje">Por qué falló, para mostrárselo al cliente.</param>
/// <param name="CierreSesion">Salida de la página al cerrar la sesión, null si no se leyó.</param>
public sealed record ResultadoBuzon(
    int? PendientesSat,
    IReadOnlyList<RenglonBuzon>? PorAbrir,
    IReadOnlyList<RenglonBuzon>? Notificados,
    IReadOnlyList<PdfsBuzon> Pdfs,
    string? HtmlComunicados,
    PasoBuzon? PidioFirmarEn,
    string? FalloNotificaciones,
    string? FalloComunicados,
    int? PasoFallido,
    string? Mensaje,
    string? CierreSesion = null)
{
    /// <summary>
    /// Success depends only on PasoFallido. A result with FalloNotificaciones or FalloComunicados
    /// set, or with null tables, still counts as success when no failed step was recorded. Any step
    /// number, zero included, makes it a failure.
    /// </summary>
    public bool Exito => PasoFallido is null;

    /// <summary>
    /// Builds a failure where only the step, the message and the optional logout output are kept.
    /// Counts, tables, the comunicados page, the signing step and both search failure reasons are
    /// null. Pdfs is an empty list rather than null, matching its non-nullable type, so callers can
    /// enumerate it without checking Exito first.
    /// </summary>
    public static ResultadoBuzon Fallo(int paso, string mensaje, string? cierre = null) =>
        new(null, null, null, [], null, null, null, null, paso, mensaje, cierre);
}
