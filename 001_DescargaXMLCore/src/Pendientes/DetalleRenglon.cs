namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Un pendiente desglosado en partes, listo para pintarse como
/// <c>título · detalle · detalle</c>.
/// </summary>
public sealed record DetalleRenglon(
    IReadOnlyList<string> Partes,
    string? Titulo = null)
{
    /// <summary>
    /// Las partes unidas en un solo renglón, para quien lo lee de una sola
    /// vez.
    /// </summary>
    public string Texto => string.Join(" · ", Partes);
}
