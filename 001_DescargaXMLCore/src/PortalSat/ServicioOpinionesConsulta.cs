using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Una opinión del cumplimiento registrada, tal como la ve el operador.
/// </summary>
/// <param name="Id">Id de la opinión (para abrir el PDF: /opiniones/{Id}/pdf).</param>
/// <param name="Sentido">Positiva o negativa.</param>
/// <param name="ValorSat">El valor verbatim del portal (POSITIVO / NEGATIVO); de él se calcula el sentido.</param>
/// <param name="Folio">Folio de la opinión en el portal, si se leyó.</param>
/// <param name="DescargadaUtc">Cuándo se descargó.</param>
/// <param name="Origen">Con qué se obtuvo el PDF (programada, forzada por el operador o entregada por Claude).</param>
/// <param name="TamanoBytes">Tamaño del PDF.</param>
/// <param name="PedidoPor">Usuario que encargó el lote de Claude; <c>null</c> si no fue de Claude.</param>
public sealed record OpinionListada(
    int Id,
    SentidoOpinion Sentido,
    string ValorSat,
    string? Folio,
    DateTime DescargadaUtc,
    OrigenLote Origen,
    int TamanoBytes,
    string? PedidoPor = null);

/// <summary>
/// El historial de opiniones de un mes: si hubo opinión, su sentido y el PDF; si no, la razón.
/// </summary>
/// <param name="Mes">Año y mes del periodo (la opinión es mensual).</param>
/// <param name="Opiniones">
/// La o las opiniones del mes, de la más reciente a la más antigua. Normalmente una; puede haber más si el
/// operador forzó una antes de que pasara el margen de refresco.
/// </param>
public sealed record MesOpiniones(int Mes, IReadOnlyList<OpinionListada> Opiniones);

/// <summary>
/// El estado del mes en curso y el historial de una empresa.
/// </summary>
/// <param name="EmpresaId">Id de la empresa.</param>
/// <param name="Rfc">RFC.</param>
/// <param name="RazonSocial">Razón social.</param>
/// <param name="Estado">Estado del mes en curso (Descargada / Pendiente / Fallida).</param>
/// <param name="FechaEstadoUtc">Cuándo se resolvió el mes en curso; <c>null</c> si no ha habido opinión.</param>
/// <param name="ValorSat">Sentido SAT de la opinión del mes en curso (POSITIVO / NEGATIVO); <c>null</c> si no la hay.</param>
/// <param name="UltimoPasoFallido">Paso del último intento fallido; <c>null</c> si no ha fallado.</param>
/// <param name="UltimoMensaje">Detalle del último fallo; <c>null</c> si no ha fallado.</param>
/// <param name="Historial">Meses anteriores con opinión, del más reciente al más antiguo.</param>
/// <param name="ViaClaudeActual">
/// <c>true</c> si la opinión del mes en curso se descargó por un encargo de Claude (lote <see cref="OrigenLote.Forzada"/>
/// con usuario); la UI lo avisa y respeta el valor que dejó Claude. False en programada/manual/por defecto.
/// </param>
/// <param name="PedidoPorActual">El usuario que encargó el lote de Claude del mes en curso; <c>null</c> si no fue de Claude.</param>
public sealed record EstadoOpinionEmpresa(
    int EmpresaId,
    string Rfc,
    string RazonSocial,
    EstadoMesOpinion Estado,
    DateTime? FechaEstadoUtc,
    string? ValorSat,
    int? UltimoPasoFallido,
    string? UltimoMensaje,
    IReadOnlyList<MesOpiniones> Historial,
    bool ViaClaudeActual = false,
    string? PedidoPorActual = null);
