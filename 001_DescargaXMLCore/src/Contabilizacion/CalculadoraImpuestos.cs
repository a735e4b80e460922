/*
 * Declares two immutable positional records that only carry tax amounts; neither calculates or
 * validates anything, so values are stored exactly as callers pass them.
 */
namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Only Serie, Referencia, CodigoCuenta and Uuid are nullable; Folio and Rfc are declared non-null,
/// but nothing checks them at runtime.
/// </summary>
public sealed record DevolucionIvaArmada(
    string CodigoProveedor,
    decimal ImpTotal,
    decimal PorIva,
    decimal ImpBase,
    decimal ImpIva,
    bool CausaIva,
    bool ExentoIva,
    string? Serie,
    string Folio,
    string? Referencia,
    decimal OtrosImptos,
    decimal ImpSinRet,
    decimal IvaRetenido,
    decimal IsrRetenido,
    decimal GranTotal,
    int Ejercicio,
    int Periodo,
    string? CodigoCuenta,
    decimal IvaPagNoAcred,
    string? Uuid,
    string Rfc,
    decimal Ieps,
    decimal IetuDeducible);

/// <summary>
/// Only the 16 and 8 rate groups carry a tax amount; the 0 and exempt groups keep just total and
/// base.
/// </summary>
public sealed record CausacionIvaArmada(
    int Ejercicio,
    int Periodo,
    decimal TotTasa16,
    decimal BaseTasa16,
    decimal IvaTasa16,
    decimal TotTasa8,
    decimal BaseTasa8,
    decimal IvaTasa8,
    decimal TotTasa0,
    decimal BaseTasa0,
    decimal TotTasaExento,
    decimal BaseTasaExento);
