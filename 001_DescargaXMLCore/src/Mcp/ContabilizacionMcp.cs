using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

// Registros del reporte de contabilización de CFDIs:
//
//   FilaContabilizacionMcp     — un renglón del reporte, con su contraparte, monto, tipo de
//                                cambio y póliza.
//   TotalContabilizacionMcp    — conteos económicos de una moneda del universo.
//   ContabilizacionMcp         — el AGREGADO COMPLETO del periodo.
//   EstadoConteoMcp            — conteo de CFDIs por estatus.

/// <summary>Un renglón del reporte de contabilización.</summary>
public sealed record FilaContabilizacionMcp(
    DateTime Fecha,
    string SerieFolio,
    string Uuid,
    string Tipo,
    string RfcContraparte,
    string NombreContraparte,
    string Estatus,
    string Moneda,
    decimal? TipoCambio,
    decimal Total,
    string Contabilizacion,
    string TipoPoliza,
    int? FolioPoliza,
    string Periodo);

/// <summary>Conteos económicos de una moneda del resultado.</summary>
public sealed record TotalContabilizacionMcp(
    string Moneda,
    int Cfdis,
    int Contabilizados,
    int NoContabilizados,
    decimal TotalContabilizado,
    decimal TotalNoContabilizado);

/// <summary>
/// El resultado de la contabilización del rango.
/// </summary>
public sealed record ContabilizacionMcp(
    int EmpresaId,
    string Rfc,
    DateOnly Desde,
    DateOnly Hasta,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<TotalContabilizacionMcp> Totales,
    RenglonesMcp<FilaContabilizacionMcp> Renglones);

/// <summary>Conteo de CFDIs por estatus.</summary>
public sealed record EstadoConteoMcp(string Estado, int Cfdis);
