using System.Collections.Generic;

namespace DescargaXML.Core.Despacho;

/// <summary>
/// Resultado del reporte de horas: filtro aplicado, total de horas y totales
/// por cliente, por usuario y por tipo, junto con el detalle.
/// </summary>
public sealed record ResultadoHoras(
    FiltroHoras Filtro,
    decimal Total,
    IReadOnlyList<TotalHoras> PorCliente,
    IReadOnlyList<TotalHoras> PorUsuario,
    IReadOnlyList<TotalHoras> PorTipo,
    IReadOnlyList<DetalleHora> Detalle);
