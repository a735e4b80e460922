namespace DescargaXML.Core.Validaciones;

/// <summary>
/// Un solo pago del complemento (elemento <c>pago10:Pago</c> o <c>pago20:Pago</c>)
/// de un REP, con los datos de su documento relacionado.
/// </summary>
public sealed record DetallePago(
    int? NumParcialidad,             // DoctoRelacionado@NumParcialidad
    DateTime? FechaPago,             // Pago@FechaPago (normalmente a la medianoche)
    DateTime FechaRep,              // FechaTimbrado del TimbreFiscalDigital (parte de la fecha normalizada)
    decimal? SaldoAnterior,         // DoctoRelacionado@ImpSaldoAnt
    decimal? ImportePagado,         // DoctoRelacionado@ImpPagado
    decimal? SaldoInsoluto,         // DoctoRelacionado@ImpSaldoInsoluto
    string? MonedaDocumento,        // DoctoRelacionado@MonedaDR
    decimal? TotalRepMxn);          // Pago@Monto — el valor ya viene en MXN en el Pago; se expone a nivel de REP igual que Total
