/*
 * Two immutable records: one account movement, and a page of movements for one account code and
 * name within a resolved accounting base.
 */
using ClosedXML.Excel;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Licencias;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Fecha is nullable, so a movement may have no date; EsCargo marks which side the Importe falls
/// on.
/// </summary>
public sealed record MovimientoCuenta(string Poliza, DateTime? Fecha, string Periodo, bool EsCargo, decimal Importe,
    string Concepto, string ConceptoPoliza, string Referencia);
        
/// <summary>
/// Total is stored apart from Movimientos, so it need not equal Movimientos.Count.
/// </summary>
public sealed record PaginaMovimientosCuenta(ResolucionBaseContable Base, string Codigo, string Nombre, int Total, IReadOnlyList<MovimientoCuenta> Movimientos, string Mensaje);
