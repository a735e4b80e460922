/*
 * Carries the outcome of a financial statements calculation: a state with its message, the
 * requested and comparative ranges, the base used, warnings, and the statements, ratios and
 * observed accounts. Consumers check TieneCifras before reading the statements, and SinCifras
 * builds the case where no figures are produced.
 */
namespace DescargaXML.Core.Reportes;

public sealed class ResultadoEstadosFinancieros
{
    public EstadoEstadosFinancieros Estado { get; init; }
    public string? Mensaje { get; init; }
    /// <summary>
    /// Derived only from Estado, so filling Balance or the results does not make this true.
    /// </summary>
    public bool TieneCifras => Estado == EstadoEstadosFinancieros.Ok;
    public RangoMeses Rango { get; init; }
    public RangoMeses? Comparativo { get; init; }
    public string? BaseUsada { get; init; }
    public IReadOnlyList<AvisoEstados> Avisos { get; init; } = Array.Empty<AvisoEstados>();
    public IReadOnlyList<BaseParaElegir> BasesParaElegir { get; init; } = Array.Empty<BaseParaElegir>();
    public IReadOnlyDictionary<int, string> BasesPorEjercicio { get; init; } =
        new Dictionary<int, string>();
    public BalanceGeneral? Balance { get; init; }
    public EstadoDeResultados? ResultadosPeriodo { get; init; }
    public EstadoDeResultados? ResultadosAcumulado { get; init; }
    public IReadOnlyList<RazonFinanciera> Razones { get; init; } = Array.Empty<RazonFinanciera>();
    public IReadOnlyList<CuentaObservada> CuentasObservadas { get; init; } = Array.Empty<CuentaObservada>();

    /// <summary>
    /// Leaves every statement null and the ratios and observed accounts empty; null warnings or
    /// bases become empty arrays.
    /// </summary>
    public static ResultadoEstadosFinancieros SinCifras(EstadoEstadosFinancieros estado, string mensaje,
        RangoMeses rango, IReadOnlyList<AvisoEstados>? avisos = null,
        IReadOnlyList<BaseParaElegir>? bases = null) =>
        new()
        {
            Estado = estado,
            Mensaje = mensaje,
            Rango = rango,
            Avisos = avisos ?? Array.Empty<AvisoEstados>(),
            BasesParaElegir = bases ?? Array.Empty<BaseParaElegir>(),
        };
}
