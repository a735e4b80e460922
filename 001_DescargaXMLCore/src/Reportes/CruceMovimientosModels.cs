/*
 * Immutable records for a reconciliation report: one accounting movement line, and one policy
 * header whose base, id, type, folio, date, period and bank flag the movement also carries.
 */
using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Reportes;

public sealed record MovimientoCruce(
    string Base,
    int IdCuenta,
    string CodigoCuenta,
    string NombreCuenta,
    string Grupo,
    LadoCruce Lado,
    int IdPoliza,
    string TipoPoliza,
    int Folio,
    DateTime? FechaPoliza,
    int Ejercicio,
    int Periodo,
    string PeriodoTexto,
    int NumMovto,
    bool EsCargo,
    decimal Importe,
    decimal ImporteMe,
    string Concepto,
    string ConceptoPoliza,
    string Referencia,
    IReadOnlyList<string> Uuids,
    OrigenUuidMovimiento OrigenUuid,
    bool TocaBanco)
{
    /// <summary>
    /// First linked UUID only, or null when Uuids is empty.
    /// </summary>
    public string Uuid => Uuids.Count > 0 ? Uuids[0] : null;
    /// <summary>
    /// Importe goes to Cargo when EsCargo, otherwise to Abono; the other is always 0m.
    /// </summary>
    public decimal Cargo => EsCargo ? Importe : 0m;
    public decimal Abono => EsCargo ? 0m : Importe;
}

public sealed record PolizaCruce(
    string Base,
    int IdPoliza,
    string TipoPoliza,
    int Folio,
    DateTime? Fecha,
    int Ejercicio,
    int Periodo,
    string PeriodoTexto,
    bool TocaBanco);
