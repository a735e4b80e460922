using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

// ---------------------------------------------------------------------------
// ReporteIvaMcp
//
// Resultado estructurado de la DETERMINACIÓN MENSUAL DEL IVA. Estos records
// viven en el Core para que el mismo resultado pueda serializarse a la vista.
//
// TotalesIvaMcp reúne los totales del periodo; Meses trae el desglose por mes.
// ---------------------------------------------------------------------------

/// <summary>Reporte de IVA de un periodo.</summary>
public sealed record ReporteIvaMcp(
    int EmpresaId,
    string Rfc,
    string Periodo,                  // "AAAA-MM"
    DateOnly Desde,
    DateOnly Hasta,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    TotalesIvaMcp Totales,
    RenglonesMcp<IvaMesMcp> Meses);

/// <summary>
///    DETERMINACIÓN MENSUAL DEL IVA. Un renglón por CFDI que genera o
/// reduce el IVA del mes, con su IVA efectivo, acreditable, no acreditable
/// y diferido.
/// </summary>
public sealed record RenglonDeterminacionMcp(
    string? Uuid,
    string? Tipo,                    // TipoCfdiCore
    DateTime FechaFlujo,
    string Contraparte,
    string Lado,                     // Emitido | Recibido
    decimal IvaEfectivo,
    decimal Acreditable,
    decimal NoAcreditable,
    decimal Diferido,
    bool Cuenta,
    string? Motivo);

/// <summary>Detalle de las operaciones excluidas de la determinación.</summary>
public sealed record ExcluidosDeterminacionMcp(int Cantidad, decimal IvaEmitidos, decimal IvaRecibidos);
