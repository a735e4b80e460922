/*
 * Immutable records carrying a DIOT result for one company and month: period flags, totals,
 * criteria and warnings, plus counterparty rows in a RenglonesMcp wrapper.
 */
using DescargaXML.Core.Impuestos.Diot;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// One counterparty row, identified by RFC, with amounts split by IVA treatment and rate.
/// </summary>
public sealed record RenglonDiotMcp(
    string Rfc, string Nombre, string TipoOperacion, bool EsImportacion,
    decimal Acreditable, decimal NoAcreditable, decimal NoCumpleRequisitos,
    decimal Iva16, decimal Iva8, decimal IvaRetenido, decimal Tasa0, decimal Exentos, decimal NoObjeto);

/// <summary>
/// Record equality compares the lists and Renglones by reference, not by their contents.
/// </summary>
public sealed record DiotMcp(
    int EmpresaId, int Anio, int Mes, string Periodo,
    bool SinResultado, bool Cerrado, bool PuedeBajar, TotalesTasaDiot TotalesArchivo,
    decimal Acreditable, decimal NoAcreditable, decimal NoCumpleRequisitos,
    decimal BaseFuera, int FueraDelArchivo, decimal DiferenciaRedondeoAcreditable,
    IReadOnlyList<string> Criterios, IReadOnlyList<string> Avisos,
    RenglonesMcp<RenglonDiotMcp> Renglones);
