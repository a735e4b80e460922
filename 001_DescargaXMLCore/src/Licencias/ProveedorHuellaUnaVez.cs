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
    /// exception, so a failed read rethrows the same one on every call.
    /// </summary>
    private readonly Lazy<string?> _huella = new(() =>
    {
        // Fuera de Windows el identificador del equipo es el del sistema (/etc/machine-id), con el
        // mismo cálculo; sin huella la licencia no podría evaluarse.
        if (!OperatingSystem.IsWindows())
            return CalculadorHuella.Calcular(File.ReadAllText("/etc/machine-id"));
        return new ProveedorHuellaWindows().ObtenerHuella();
    });

    public string? ObtenerHuella() => _huella.Value;
}
