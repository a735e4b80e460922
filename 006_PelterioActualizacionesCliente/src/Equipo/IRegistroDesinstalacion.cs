namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IRegistroDesinstalacion
{
    // Devuelve null cuando la clave no existe.
    IReadOnlyDictionary<string, object?>? Leer(string clave);

    /// <summary>
    /// Values may hold null entries.
    /// </summary>
    void Escribir(string clave, IReadOnlyDictionary<string, object?> valores);

    void Borrar(string clave);

    // Nombres de las subclaves directas, vacía si no existe.
    IReadOnlyList<string> Claves();
}
