using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Resultado de cruzar un CFDI contra las pólizas contables.
/// </summary>
public sealed record CfdiCruce(
    int CfdiId,
    string Uuid,
    string Tipo,
    string Sentido,
    string MetodoPago,
    string? SerieFolio,
    DateTime Fecha,
    DateTime? FechaPago,
    string? RfcContraparte,
    string? NombreContraparte,
    string? Moneda,
    decimal Total,
    decimal? TotalMxn,
    EstadoCruceCfdi Estado,
    ViaCruce Via,
    bool EsNotaCredito,
    decimal? PagadoBanco,
    decimal? PorLiquidar,
    decimal? PagadoBancoMxn,
    decimal? PorLiquidarMxn,
    IReadOnlyList<PolizaCruce> Polizas,
    IReadOnlyList<PolizaCruce> PolizasVia,
    bool ComplementoEnBanco = false);

/// <summary>
/// Detalle de una cuenta con el cargo o abono que corresponde a un CFDI.
/// </summary>
public sealed record CuentaUuidCruce(string Codigo, string Nombre, bool EsCargo, decimal Importe);
