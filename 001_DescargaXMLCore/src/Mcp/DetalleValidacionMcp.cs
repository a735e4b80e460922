namespace DescargaXML.Core.Mcp;

/// <summary>
/// Detalle de una validación del <c>FachadaValidacionesMcp</c>: los CFDI con hallazgo de la clave pedida, en
/// el lado indicado, paginados a <see cref="FachadaValidacionesMcp.TopeHallazgos"/>.
/// </summary>
/// <param name="Aplica">
/// <c>false</c> si la validación no existe o no se aplica a ese lado; en ese caso <see cref="Total"/> es 0 y
/// <see cref="Hallazgos"/> está vacío.
/// </param>
/// <param name="Total">
/// Hallazgos del detalle (revisados o pendientes, según el filtro pedido) SIN topar a
/// <see cref="FachadaValidacionesMcp.TopeHallazgos"/>.
/// </param>
public sealed record DetalleValidacionMcp(int EmpresaId, string Clave, string Nombre, string Lado, int Ejercicio, int? Mes,
    bool Revisados, bool Aplica, int Total, IReadOnlyList<HallazgoValidacionMcp> Hallazgos);
