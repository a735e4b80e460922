namespace DescargaXML.Core.Acceso;

/// <summary>
/// Resultado de activar, confirmar o desactivar el segundo factor en la propia cuenta. Los códigos de
/// recuperación viajan aquí solo cuando se entregan.
/// </summary>
public sealed record ResultadoSegundoFactor(
    bool Exito,
    string? Error,
    IReadOnlyList<string> CodigosRecuperacion)
{
    /// <summary>
    /// A null list becomes an empty one, so CodigosRecuperacion is never null.
    /// </summary>
    public static ResultadoSegundoFactor Ok(IReadOnlyList<string>? codigos = null) =>
        new(true, null, codigos ?? Array.Empty<string>());

    /// <summary>
    /// A failure never carries recovery codes.
    /// </summary>
    public static ResultadoSegundoFactor Falla(string error) => new(false, error, Array.Empty<string>());
}
