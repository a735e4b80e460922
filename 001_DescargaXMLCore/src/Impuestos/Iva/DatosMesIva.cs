using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Datos de un mes de un periodo IVA: las descargas que el cruce contable
/// contempla y las decisiones guardadas.
/// </summary>
internal sealed record DatosMesIva(
    string Rfc,
    IReadOnlyList<CfdiDescargado> Cfdis,
    IReadOnlyDictionary<string, CfdiDescargado> Facturas,
    IReadOnlyList<CfdiDescargado> Reps,
    IReadOnlyList<CfdiDescargado> NotasPosibles,
    IReadOnlyDictionary<int, DecisionIvaCfdi> Decisiones,
    IReadOnlyDictionary<(int RepId, string FacturaUuid, int? Parcialidad), DecisionIvaPago> DecisionesPago,
    ConfiguracionIva Config,
    IReadOnlyList<CfdiDescargado> Pedimentos,
    IReadOnlyDictionary<int, DecisionIvaPedimento> DecisionesPedimento);
