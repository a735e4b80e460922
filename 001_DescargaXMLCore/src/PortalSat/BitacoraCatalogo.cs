/*
 * Records for a filtered, paged attempt log: optional filters, rows with a derived duration, and a
 * page holding rows, total count and date range.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

public sealed record FiltrosBitacora(
    IReadOnlyCollection<int>? EmpresaIds = null,
    TipoDocumentoPortalSat? Tipo = null,
    ResultadoIntentoPortal? Resultado = null,
    DateOnly? Desde = null,
    DateOnly? Hasta = null);

public sealed record FilaBitacora(
    int Id,
    int EmpresaId,
    string Empresa,
    TipoDocumentoPortalSat Tipo,
    OrigenLote Origen,
    string PedidoPor,
    EstadoIntentoPortalSat Estado,
    DateTime FechaUtc,
    DateTime? IniciadoUtc,
    DateTime? TerminadoUtc,
    int? PasoFallido,
    string? Mensaje)
{
    /// <summary>
    /// Null unless both timestamps are set; start 10:00:00 and end 10:00:45 give 45 seconds.
    /// </summary>
    public TimeSpan? Duracion =>
        IniciadoUtc is { } inicio && TerminadoUtc is { } fin ? fin - inicio : null;
}

public sealed record PaginaBitacora(
    IReadOnlyList<FilaBitacora> Filas,
    int Pagina,
    int Total,
    DateOnly Desde,
    DateOnly Hasta)
{
    public const int TamanoPagina = 50;

    /// <summary>
    /// Rounds up, minimum 1: Total 0 gives 1 page, 101 gives 3.
    /// </summary>
    public int TotalPaginas => Math.Max(1, (int)Math.Ceiling(Total / (double)TamanoPagina));
}
