namespace DescargaXML.Core.Almacen;

/// <summary>Mueve, borra y revisa archivos del almacén; complementa la escritura de <see cref="Servicios.IAlmacenArchivos"/></summary>
public interface IAlmacenArchivosEscritura : Servicios.IAlmacenArchivos
{
    /// <summary>Indica si el archivo ya existe en el almacén</summary>
    Task<bool> ExisteAsync(string rutaRelativa, CancellationToken ct);

    /// <summary>Datos del archivo si está en el almacén; null si no está</summary>
    Task<Encontrado?> Stat(string rutaRelativa, CancellationToken ct);

    /// <summary>Borra el archivo</summary>
    Task BorrarAsync(string rutaRelativa, CancellationToken ct);

    /// <summary>Mueve el archivo al destino</summary>
    Task MoverAsync(string origenRelativa, string destinoRelativa, CancellationToken ct);

    /// <summary>Mueve el archivo sin reemplazar uno que ya esté en el destino; devuelve false si no lo movió</summary>
    Task<bool> MoverSinReemplazarAsync(string origenRelativa, string destinoRelativa, CancellationToken ct);

    /// <summary>Rutas relativas de los archivos temporales con antigüedad mínima</summary>
    IReadOnlyList<string> ListarTemporales(TimeSpan antiguedadMinima);

    /// <summary>Recorre el almacén buscando los XML viejos</summary>
    IEnumerable<string> EnumerarXmlViejos();

    /// <summary>Borra las carpetas del almacén que se quedaron sin nada dentro</summary>
    void BorrarCarpetasVaciasViejas();
}
