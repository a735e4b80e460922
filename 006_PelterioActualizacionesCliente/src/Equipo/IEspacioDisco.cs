namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>
/// Any path on a volume gives that volume's free space.
/// </summary>
public interface IEspacioDisco
{
    // Bytes libres en el volumen de la ruta indicada.
    long BytesLibres(string ruta);
}
