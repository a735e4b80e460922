namespace Pelterio.Actualizaciones.Cliente.Diferencias;

using Pelterio.Actualizaciones.Cliente.Contrato;

// Expone lo instalado como SHA-256.
public interface IHashesInstalados
{
    /// <summary>
    /// Keyed like manifest entries: destination plus relative path.
    /// </summary>
    string Sha256De(DestinoArchivo destino, string ruta);
}
