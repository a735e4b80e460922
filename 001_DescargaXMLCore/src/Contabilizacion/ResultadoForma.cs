/*
 * Pairs an optional FormaPoliza with an optional missing Dato and its Motivo.
 */
namespace DescargaXML.Core.Contabilizacion;

public sealed record FaltanteContabilizacion(string Dato, string Motivo);

public sealed record ResultadoForma(FormaPoliza? Forma, FaltanteContabilizacion? Faltante)
{
    /// <summary>
    /// Only Forma decides this; Faltante is never checked.
    /// </summary>
    public bool Decidida => Forma is not null;
}
