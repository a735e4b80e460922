/*
 * Immutable records that carry one company's dashboard for a period: a list of monthly rows and
 * period totals of net and tax amounts, per-direction boxes, and top clients and suppliers.
 */
using DescargaXML.Core.Reportes;
namespace DescargaXML.Core.Mcp;
/// <summary>
/// IvaImportacion defaults to 0m here and in TotalesMcp, so callers can leave it out.
/// </summary>
public sealed record MesMcp(
    int Mes,
    decimal NetoEmitidos,
    decimal NetoRecibidos,
    decimal IvaTrasladado,
    decimal IvaAcreditable,
    decimal IvaDiferencia,
    decimal IvaImportacion = 0m);
public sealed record TotalesMcp(
    decimal NetoEmitidos,
    decimal NetoRecibidos,
    decimal IvaTrasladado,
    decimal IvaAcreditable,
    decimal IvaDiferencia,
    decimal IvaImportacion = 0m);
public sealed record TableroEmpresaMcp(
    int EmpresaId,
    string Nombre,
    string Rfc,
    PeriodoMcp Periodo,
    bool ConImpuestos,
    CajasSentido Emitidos,
    CajasSentido Recibidos,
    IReadOnlyList<MesMcp> Meses,
    TotalesMcp Totales,
    TopContrapartes Clientes,
    TopContrapartes Proveedores,
    int SinTipoCambio);
