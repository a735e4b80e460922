namespace DescargaXML.Core.Avisos;

/// <summary>
/// Renglón de un aviso (pendiente o vencido).
/// </summary>
public sealed record RenglonAviso(
    int PendienteId, int EmpresaId, string RazonSocial, string Rfc,
    string Descripcion, Dominio.SeveridadPendiente Severidad, DateOnly? Vencimiento,
    DateTime PrimeraVezUtc, int? Ejercicio, int? Periodo, string Responsable);

/// <summary>Sección de pendientes o de vencidos, con sus grupos o, si es plano, sus renglones.</summary>
public sealed record SeccionAviso(
    string Clave, string Titulo, int Total,
    IReadOnlyList<RenglonAviso> Renglones, IReadOnlyList<GrupoAviso> Grupos);

/// <summary>Grupo de un aviso: una empresa y sus pendientes.</summary>
public sealed record GrupoAviso(string Titulo, string Rfc, int Total, IReadOnlyList<RenglonAviso> Renglones);
