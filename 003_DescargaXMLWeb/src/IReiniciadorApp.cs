namespace DescargaXML.Web;

/// <summary>
/// Reinicia la aplicación web.
/// </summary>
public interface IReiniciadorApp
{
    /// <summary>Programa el reinicio.</summary>
    void Programar();
}
