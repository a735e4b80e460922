/*
 * Declares two immutable positional records that hold data and define no methods of their own: one
 * CFDI row with its amounts, states and two lists of PolizaCruceMcp, and one account line with a
 * code, name, charge flag and amount.
 */
using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;
/// <summary>
/// Total is a non-nullable decimal and so always holds a value, while TotalMxn and the paid and
/// pending amounts are nullable and can be absent.
/// </summary>
public sealed record CfdiCruceMcp(
    int CfdiId,
    string Uuid,
    string Tipo,
    string Sentido,
    string MetodoPago,
    string SerieFolio,
    DateTime Fecha,
    DateTime? FechaPago,
    string RfcContraparte,
    string NombreContraparte,
    string Moneda,
    decimal Total,
    decimal? TotalMxn,
    string Estado,
    string Via,
    bool EsNotaCredito,
    decimal? PagadoBanco,
    decimal? PorLiquidar,
    decimal? PagadoBancoMxn,
    decimal? PorLiquidarMxn,
    IReadOnlyList<PolizaCruceMcp> Polizas,
    IReadOnlyList<PolizaCruceMcp> PolizasVia,
    bool ComplementoEnBanco);

/// <summary>
/// Record equality compares Codigo, Nombre, EsCargo and Importe by value, so two lines with the
/// same four values are equal.
/// </summary>
public sealed record CuentaUuidMcp(
    string Codigo,
    string Nombre,
    bool EsCargo,
    decimal Importe);
