/*
 * Immutable record holding the values of one bank document, which a PolizaArmada can carry as its
 * optional DocumentoBancario.
 */
using System;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Only BancoDestino, CuentaDestino, UuidRep and NodoPago may be null; every other positional value
/// must be supplied when constructing.
/// </summary>
public sealed record DocumentoBancarioArmado(
    string Tipo,
    int IdDocumentoDe,
    string TipoDocumento,
    string Folio,
    DateTime Fecha,
    string CodigoPersona,
    string Beneficiario,
    string ClaveCuentaCheques,
    string CodigoMoneda,
    decimal Total,
    string Referencia,
    int Origen,
    string? BancoDestino,
    string? CuentaDestino,
    Guid Guid,
    decimal TipoCambio,
    string? UuidRep,
    int? NodoPago);
