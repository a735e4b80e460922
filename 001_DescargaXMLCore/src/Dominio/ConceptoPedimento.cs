using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Dominio;

/// <summary>Uno de los pedimentos de la importación de un CFDI.</summary>
public class ConceptoPedimento
{
    public int Id { get; set; }

    public int CfdiDescargadoId { get; set; }
    public CfdiDescargado Cfdi { get; set; } = null!;

    /// <summary>El número de renglón del pedimento.</summary>
    public int NumConcepto { get; set; }

    /// <summary>
    /// NumConcepto above is the number that DecisionIvaPedimento.ConceptosExcluidos lists. A
    /// renglón numbered 0 or below can never be excluded.
    /// </summary>
    public string Pedimento { get; set; } = "";

    /// <summary>
    /// La clase del concepto del pedimento.
    /// </summary>
    public ClaseConceptoPedimento Clase { get; set; }

    /// <summary>El importe del renglón.</summary>
    /// <remarks>
    /// Nulo cuando el atributo no apareció o no se pudo leer: un atributo ilegible no se adivina.
    /// </remarks>
    public decimal? Importe { get; set; }
}
