/*
 * Builds the update plan by comparing each target manifest file's hash with the one the disk
 * reports. The installed manifest only decides which paths get deleted. Preserved site paths are
 * skipped in both passes.
 */
namespace Pelterio.Actualizaciones.Cliente.Diferencias;

using Pelterio.Actualizaciones.Cliente.Contrato;

/// <summary>
/// Plan de actualización: qué archivos descargar, cuáles reemplazar, cuáles eliminar
/// y los bytes por descargar.
/// </summary>
public static class CalculadorDiferencias
{
    /// <summary>
    /// Compara la versión destino contra el estado del disco; lo instalado (si existe)
    /// sólo decide qué archivos eliminar.
    /// </summary>
    public static PlanDiferencias Calcular(
        ManifiestoVersion destino,
        ManifiestoVersion? instalado,
        IHashesInstalados disco)
    {
        var descargarDisco = new List<ArchivoManifiesto>();
        var descargar = new List<ArchivoManifiesto>();
        var hashesDescarga = new HashSet<string>(StringComparer.Ordinal);
        foreach (var archivo in destino.Archivos)
        {
            if (EsPreservado(archivo.Destino, archivo.Ruta))
            {
                continue;
            }

            // A missing file or unknown destination yields null, which never matches, so the file
            // is downloaded.
            if (disco.Sha256De(archivo.Destino, archivo.Ruta) != archivo.Sha256)
            {
                descargarDisco.Add(archivo);
                // Deduplicates by hash. For example, two paths with equal SHA256 both go into
                // Reemplazar, but only the first is downloaded.
                if (hashesDescarga.Add(archivo.Sha256))
                {
                    descargar.Add(archivo);
                }
            }
        }

        var eliminar = new List<ArchivoEliminar>();
        if (instalado is not null)
        {
            foreach (var archivo in instalado.Archivos)
            {
                if (EsPreservado(archivo.Destino, archivo.Ruta))
                {
                    continue;
                }

                // The case-insensitive path match means a path whose name only changed case is not
                // deleted.
                if (!ContieneRuta(destino.Archivos, archivo.Destino, archivo.Ruta))
                {
                    eliminar.Add(new ArchivoEliminar(archivo.Destino, archivo.Ruta));
                }
            }
        }

        // Counts only the deduplicated downloads; step files are not included in this total.
        var bytesDescarga = descargar.Sum(archivo => archivo.Tamano);

        return new PlanDiferencias(
            Descargar: descargar,
            Reemplazar: descargarDisco,
            Eliminar: eliminar,
            PasosPorDescargar: destino.Pasos
                .Select(paso => paso.Archivo)
                .ToList(),
            BytesPorDescargar: bytesDescarga);
    }

    /// <summary>
    /// Only the first path segment is checked, so "a/b/c" is judged by "a".
    /// </summary>
    private static bool EsPreservado(DestinoArchivo destino, string ruta) =>
        destino == DestinoArchivo.Sitio &&
        Preservados.EsPreservado(ruta.Split('/')[0]);

    private static bool ContieneRuta(
        IReadOnlyList<ArchivoManifiesto> archivos,
        DestinoArchivo destino,
        string ruta) =>
        archivos.Any(a => a.Destino == destino
                          && string.Equals(a.Ruta, ruta, StringComparison.OrdinalIgnoreCase));
}
