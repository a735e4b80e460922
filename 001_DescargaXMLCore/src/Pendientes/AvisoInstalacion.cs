using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Una fila de avío abierta en la instalación (tabla
/// <c>PendientesInstalacion</c>). Va sin <c>CuentaId</c>: se consulta la
/// instalación completa, no una cuenta.
/// </summary>
public sealed record AvisoInstalacion(
    int Id,
    string Motivo,
    SeveridadPendiente Severidad,
    string? Enlace,
    DateTime PrimeraVezUtc,
    TipoPendiente Tipo = TipoPendiente.Manual);
