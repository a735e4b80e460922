using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

/// <summary>Resultado del cruce del auxiliar contra los CFDI.</summary>
public sealed record ResumenCruceMcp(
    IReadOnlyList<TotalGrupoMcp> Grupos,
    int CuentasAuxiliar, int CuentasSinCuadrar, int MovimientosAuxiliar,
    IReadOnlyList<TotalCfdiMcp> Cfdi, int CfdiTotal,
    int MovimientosSinUuid, decimal CargosSinUuid, decimal AbonosSinUuid,
    int UuidDesconocidos, int Cancelados, int SinXml, int SoloEnAdd,
    int UuidRenglones);

/// <summary>Movimiento del auxiliar que toca una cuenta concreta.</summary>
public sealed record MovimientoCuentaMcp(
    string Poliza, DateTime? Fecha, string Periodo, bool EsCargo, decimal Importe,
    string? Concepto, string? ConceptoPoliza, string? Referencia,
    IReadOnlyList<string> Uuids, string OrigenUuid, bool TocaBanco);
