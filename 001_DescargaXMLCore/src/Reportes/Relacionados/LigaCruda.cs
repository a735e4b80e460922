using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Reportes.Relacionados;

/// <summary>
/// Fila cruda de la tabla CFDI_Relacion.
/// </summary>
public sealed record LigaCruda(
    int RelacionId,
    string UuidContenedor,
    string UuidRelacionado,
    OrigenRelacion Origen,
    string TipoRelacion,
    int? NumParcialidad,
    decimal? ImportePagado,
    string? MonedaDocumento,
    decimal? SaldoAnterior,
    decimal? SaldoInsoluto,
    DateTime? FechaPago);
