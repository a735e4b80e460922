namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Importe is derived, never stored: gravado 1200.50 plus exento 300 gives 1500.50. HorasExtra is
/// null without overtime.
/// </summary>
public sealed record PercepcionNomina(
    /// <summary>Clave TipoPercepcion del SAT.</summary>
    string TipoPercepcion,
    string Clave,
    string Concepto,
    decimal ImporteGravado,
    decimal ImporteExento,
    IReadOnlyList<HorasExtraNomina>? HorasExtra = null
)
{
    /// <summary>
    /// Suma gravado + exento.
    /// </summary>
    public decimal Importe => ImporteGravado + ImporteExento;
}
