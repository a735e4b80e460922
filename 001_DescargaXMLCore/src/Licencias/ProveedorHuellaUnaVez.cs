using Pelterio.Licencias.Cliente.Huella;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Proveedor de la huella del equipo que la <b>calcula una sola vez</b> por
/// proceso. Después reutiliza el mismo valor, así evita repetir la lectura de
/// <see cref="ProveedorHuellaWindows"/> en cada llamada.
/// </summary>
public sealed class ProveedorHuellaUnaVez : IProveedorHuella
{
    /// <summary>
    /// Lazy's default mode runs the factory once, even across threads. It also caches a thrown
    /// exception, so outside Windows every call rethrows the same one.
    /// </summary>
    private readonly Lazy<string?> _huella = new(() =>
    {
        // Fuera de Windows la huella no puede calcularse.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "La huella del equipo solo se calcula en Windows.");
        return new ProveedorHuellaWindows().ObtenerHuella();
    });

    public string? ObtenerHuella() => _huella.Value;
}
