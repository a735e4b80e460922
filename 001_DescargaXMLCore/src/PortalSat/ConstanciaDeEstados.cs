namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Una constancia del historial: cuándo se descargó, por qué origen, su
/// tamaño y quién la pidió.
/// </summary>
public sealed record ConstanciaListada(
    int Id, DateTime DescargadaUtc, Dominio.OrigenLote Origen, int TamanoBytes,
    string? PedidoPor = null);

/// <summary>
/// Estado de constancia de una empresa para la vista operativa interna, con
/// su historial y si la constancia actual llegó por vía Claude y a pedido de
/// quién.
/// </summary>
public sealed record EstadoConstanciaEmpresa(
    int EmpresaId, string Rfc, string RazonSocial,
    EstadoMes Estado, int FallosAutomaticosMes,
    DateTime? UltimaDescargaUtc, int? UltimoPasoFallido, string? UltimoMensaje,
    IReadOnlyList<ConstanciaListada> Historial,
    bool ViaClaudeActual = false, string? PedidoPorActual = null);
