/*
 * Immutable records describe one payment: a PagoCfdi carries its tax lines and the documents it
 * settles, and each DocumentoPagadoCfdi carries its own tax lines.
 */
namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Among the scalar values, only TipoCambio is nullable, so every other one is always present.
/// </summary>
public sealed record PagoCfdi(
    DateTime FechaPago,
    string FormaDePago,
    string Moneda,
    decimal? TipoCambio,
    decimal Monto,
    string NumOperacion,
    string RfcEmisorCtaOrd,
    string NomBancoOrdExt,
    string CtaOrdenante,
    string RfcEmisorCtaBen,
    string CtaBeneficiario,
    IReadOnlyList<ImpuestoConceptoCfdi> Impuestos,
    IReadOnlyList<DocumentoPagadoCfdi> Documentos);

/// <summary>
/// The generated record equality compares these lists by reference, not by contents.
/// </summary>
public sealed record DocumentoPagadoCfdi(
    string IdDocumento,
    string? Serie,
    string? Folio,
    string Moneda,
    decimal? Equivalencia,
    string? MetodoPago,
    int? NumParcialidad,
    decimal? SaldoAnterior,
    decimal? ImportePagado,
    decimal? SaldoInsoluto,
    string ObjetoImp,
    IReadOnlyList<ImpuestoConceptoCfdi> Impuestos);
