namespace DescargaXML.Core.Dominio;

/// <summary>
/// El valor de un concepto del INFONAVIT. Un valor sin <see cref="Hasta"/>
/// es el vigente.
/// </summary>
public class ValorInfonavit
{
    public int Id { get; set; }
    public ConceptoValorInfonavit Concepto { get; set; }

    /// <summary>
    /// Use the row whose range covers the date. A null Hasta leaves the range open.
    /// </summary>
    public DateOnly Desde { get; set; }

    /// <summary>Nulo → vigente.</summary>
    public DateOnly? Hasta { get; set; }

    public decimal Valor { get; set; }
}
