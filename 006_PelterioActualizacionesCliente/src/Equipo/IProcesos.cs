namespace Pelterio.Actualizaciones.Cliente.Equipo;

public interface IProcesos
{
    // Lanza el proceso y vuelve sin esperarlo, el helper debe seguir vivo después
    // de que el proceso actual se cierre.
    void LanzarDesacoplado(string ejecutable, IReadOnlyList<string> argumentos);

    // Devuelve el código de salida.
    Task<int> EjecutarAsync(string ejecutable, IReadOnlyList<string> argumentos, TimeSpan limite);

    /// <summary>
    /// espera bounds the wait; the int is the result the implementation returns.
    /// </summary>
    Task<int> TerminarEnCarpetaAsync(string carpeta, TimeSpan espera);
}
