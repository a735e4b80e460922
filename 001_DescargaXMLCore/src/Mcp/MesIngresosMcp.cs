namespace DescargaXML.Core.Mcp;

/// <summary>Comparativo de ingresos de un mes contra lo declarado en el SAT.</summary>
/// <param name="Mes">Mes (1-12).</param>
/// <param name="Estado">Estado calculado del mes.</param>
/// <param name="Declaracion">Número de operación de la declaración en SAT.</param>
/// <param name="TipoDeclaracion">Tipo de declaración (normal o complementaria).</param>
/// <param name="FechaPresentacion">Fecha de presentación de la declaración.</param>
/// <param name="Motivo">Motivo de la declaración complementaria.</param>
/// <param name="Declarados">Ingresos acumulados declarados.</param>
/// <param name="XmlFacturados">Ingresos facturados por XMLs vigentes.</param>
/// <param name="XmlVigentes">Número de XMLs vigentes del mes.</param>
/// <param name="XmlSinTipoCambio">XMLs vigentes sin tipo de cambio.</param>
/// <param name="Diferencia">Diferencia entre lo facturado y lo declarado. Nulo si no hay declaración.</param>
/// <param name="NoCoincide"><c>true</c> si la diferencia excede la tolerancia y hay declaración.</param>
/// <param name="Nominales">Retenciones nominales acumuladas declaradas.</param>
/// <param name="DiferenciaNominales">Diferencia de nómina del mes.</param>
/// <param name="NominalesNoCoinciden"><c>true</c> si la diferencia de nómina excede la tolerancia y hay declaración.</param>
/// <param name="ADisminuir">Excepciones que restan (categoría → monto acumulado).</param>
/// <param name="Adicionales">Excepciones que suman (categoría → monto acumulado).</param>
public sealed record MesIngresosMcp(
    int Mes,
    string Estado,
    string Declaracion,
    string TipoDeclaracion,
    DateTime? FechaPresentacion,
    string Motivo,
    decimal? Declarados,
    decimal XmlFacturados,
    int XmlVigentes,
    int XmlSinTipoCambio,
    decimal? Diferencia,
    bool NoCoincide,
    decimal? Nominales,
    decimal? DiferenciaNominales,
    bool NominalesNoCoinciden,
    IReadOnlyDictionary<string, decimal> ADisminuir,
    IReadOnlyDictionary<string, decimal> Adicionales);
