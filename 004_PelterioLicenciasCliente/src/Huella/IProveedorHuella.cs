namespace Pelterio.Licencias.Cliente.Huella;

/// <summary>
/// Cómo la app obtiene la huella estable de su equipo. La elige la app: en el
/// cliente siempre es explícita (nunca se auto-calcula en silencio).
/// </summary>
public interface IProveedorHuella
{
    /// <summary>
    /// Should return the same value on every call on a given machine. A changed value no longer
    /// matches the Huella in signed data.
    /// </summary>
    string ObtenerHuella();
}
