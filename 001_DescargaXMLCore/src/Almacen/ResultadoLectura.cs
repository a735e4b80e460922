namespace DescargaXML.Core.Almacen;

/// <summary>
/// Un documento leído por su FK al almacén: bytes y, cuando se han borrado
/// por plazo, los meses de conservación de los que cuelga.
/// </summary>
public sealed record ResultadoLectura(EstadoLectura Estado, byte[]? Contenido, int? MesesPlazo)
{
    public bool Ok => Estado == EstadoLectura.Ok;
    /// <summary>
    /// Contenido is set only when Ok. MesesPlazo is set only when BorradoPorPlazo.
    /// </summary>
    public static ResultadoLectura De(byte[] contenido) => new(EstadoLectura.Ok, contenido, null);
    public static ResultadoLectura Falta() => new(EstadoLectura.Faltante, null, null);
}
