namespace DescargaXML.Core.Servicios;

/// <summary>Lectura y escritura de archivos del almacén por ruta relativa.</summary>
public interface IAlmacenArchivos
{
    Task<byte[]> LeerAsync(string rutaRelativa, CancellationToken ct);

    /// <summary>Guarda el contenido y devuelve la ruta relativa con que quedó.</summary>
    Task<string> GuardarAsync(string rutaRelativa, byte[] contenido, CancellationToken ct);
}
