namespace DescargaXML.Core.Impuestos.Ieps;

/// <summary>Cómo viene escrito un impuesto: como tasa o como cuota fija</summary>
public enum FactorIeps
{
    /// <summary>
    /// Starts at 1, so 0 is neither Tasa nor Cuota.
    /// </summary>
    Tasa = 1,
    Cuota = 2
}
