namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// Decisión sobre reiniciar IIS después de los cambios obligatorios.
/// </summary>
public enum ReinicioIis
{
    NoHaceFalta,
    Reiniciar,
    /// <summary>
    /// Unlike NoHaceFalta, here a restart was needed but not done.
    /// </summary>
    NoReiniciar
}
