using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Respuesta DTO de la situación fiscal para la herramienta MCP: datos del R.F.C., constancia,
/// opiniones, declaraciones presentadas y faltantes, resúmenes de EFOS/CFDI/pendientes y el cruce contable.
/// </summary>
public sealed record SituacionFiscalMcp(
    int EmpresaId,
    string Rfc,
    string Desde,
    string Hasta,
    DateOnly Hoy,
    ConstanciaSituacionMcp Constancia,
    IReadOnlyList<OpinionSituacionMcp> Opiniones,
    IReadOnlyList<DeclaracionPeriodoMcp> DeclaracionesPresentadas,
    IReadOnlyList<DeclaracionPeriodoMcp> DeclaracionesFaltantes,
    bool DeclaracionesRecortadas,
    IReadOnlyList<string> AvisosDeclaraciones,
    ListaEfosMcp Efos,
    ResumenValidacionesMcp ValidacionesRecibidas,
    ResumenValidacionesMcp ValidacionesEmitidas,
    int PendientesAbiertos,
    IReadOnlyList<TarjetaPendiente> Pendientes,
    CruceContableMcp Cruce,
    string AvisoCruce);
