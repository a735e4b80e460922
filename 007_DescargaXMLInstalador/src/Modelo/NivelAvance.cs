namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// Nivel de un mensaje de avance para quien instala.
/// </summary>
public enum NivelAvance
{
    /// <summary>Algo que el encargado debe ver y anotar.</summary>
    Info,
    /// <summary>Un aviso: mala señal, o falta tocar algo más a mano.</summary>
    Aviso
}
