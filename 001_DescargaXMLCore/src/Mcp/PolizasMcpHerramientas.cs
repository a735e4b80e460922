using System;
using System.Collections.Generic;

using DescargaXML.Core.Contabilizacion;

namespace DescargaXML.Core.Mcp;

/// <summary>Movimiento contable formalizado para los agentes: conserva el papel
/// funcional y separa lo no estructurado en campos propios.</summary>
public sealed record MovimientoPolizaMcp(
    string? Cuenta,
    PapelContable Papel,
    bool Cargo,
    decimal Importe,
    decimal ImporteME,
    string? Referencia,
    string? Concepto,
    string? Segmento,
    IReadOnlyList<string>? Uuids);

/// <summary>Vista estructurada de una póliza para los agentes.</summary>
public sealed record PolizaMcp(
    DateTime Fecha,
    int TipoPoliza,
    string? Concepto,
    FormaPoliza Forma,
    string? Banco,
    IReadOnlyList<string>? Uuids,
    IReadOnlyList<MovimientoPolizaMcp> Movimientos,
    IReadOnlyList<FaltanteContabilizacion> Faltantes,
    IReadOnlyList<DepartamentoNomina>? Departamentos = null);

/// <summary>Totales: pólizas, rechazadas, CFDI, cargos y abonos.</summary>
public sealed record TotalesPolizasMcp(
    int Polizas,
    int Rechazadas,
    int Cfdi,
    decimal Cargos,
    decimal Abonos);
