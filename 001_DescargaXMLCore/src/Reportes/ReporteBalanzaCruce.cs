/*
 * Immutable records holding rows of a cross-check report: UUIDs with their poliza and accounts,
 * balance totals per group and side, and CFDI counts with MXN totals.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// FechaPoliza is nullable, so a row may lack a date while Ejercicio and Periodo stay required.
/// </summary>
public sealed record UuidDesconocidoCruce(
    string Uuid,
    EstadoUuidDesconocido Estado,
    string Base,
    int IdPoliza,
    string TipoPoliza,
    int Folio,
    DateTime? FechaPoliza,
    int Ejercicio,
    int Periodo,
    string PeriodoTexto,
    bool TocaBanco,
    bool EsMovimiento,
    IReadOnlyList<CuentaUuidCruce> Cuentas);

public sealed record TotalGrupoCruce(
    string Grupo,
    LadoCruce Lado,
    int Cuentas,
    decimal SaldoInicial,
    decimal Cargos,
    decimal Abonos,
    decimal SaldoFinal);

public sealed record TotalCfdiCruce(
    string Sentido,
    string Tipo,
    EstadoCruceCfdi Estado,
    int Conteo,
    decimal TotalMxn);
