/*
 * Runs a manifest's code steps. The only supported type installs a hosting bundle; it copies the
 * installer into a fresh work folder, checks its hash, runs it silently and always removes the
 * folder.
 */
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Equipo;
namespace Pelterio.Actualizaciones.Aplicador;
/// <summary>Ejecuta los pasos con código que declara el manifiesto. Hoy solo <see cref="TipoPaso.InstalarHostingBundle"/>; un tipo ajeno aborta la corrida.</summary>
public sealed class PasosEspeciales(IProcesos procesos, string carpetaTrabajo)
{
    public async Task EjecutarAsync(PasoEspecial paso, string carpetaPreparacion)
    {
        if (paso.Tipo == TipoPaso.InstalarHostingBundle)
        {
            await InstalarHostingBundleAsync(paso.Archivo, carpetaPreparacion);
            return;
        }
        // Any other step type throws, which EjecutarAsync reports as "paso-especial" and then
        // reverts.
        throw new NotSupportedException($"Paso especial no soportado: {paso.Tipo}.");
    }
    private static readonly string[] ArgumentosHostingBundle = ["/install", "/quiet", "/norestart"];
    private static readonly TimeSpan LimiteHostingBundle = TimeSpan.FromMinutes(20);
    private async Task InstalarHostingBundleAsync(ArchivoPaso archivo, string carpetaPreparacion)
    {
        // Example: "sub\setup.exe" fails because GetFileName returns only "setup.exe".
        if (Path.GetFileName(archivo.Nombre) != archivo.Nombre ||
            !archivo.Nombre.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"El instalador {archivo.Nombre} debe ser un .exe con nombre simple.");

        // A new GUID folder per install keeps runs from sharing files.
        var carpeta = Path.Combine(carpetaTrabajo, Guid.NewGuid().ToString("N"));
        var ruta = Path.Combine(carpeta, archivo.Nombre);
        try
        {
            Archivos.Copiar(Path.Combine(carpetaPreparacion, Archivos.ValidarSha(archivo.Sha256)), ruta);
            // The hash of the copied file is computed again, so the file that actually runs is the
            // one that was checked.
            if (Archivos.CalcularSha256(ruta) != archivo.Sha256)
                throw new InvalidDataException($"El instalador {archivo.Nombre} no coincide con su SHA-256.");

            var codigo = await procesos.EjecutarAsync(ruta, ArgumentosHostingBundle, LimiteHostingBundle);
            if (codigo != 0 && codigo != 3010) // 3010: instalado y a la espera de reinicio
                throw new InvalidOperationException($"El instalador {archivo.Nombre} terminó con código {codigo}.");
        }
        finally
        {
            // Cleanup runs on success and on failure, and IOException is ignored so it cannot hide
            // the installer's own error.
            try { Directory.Delete(carpeta, recursive: true); } catch (IOException) { }
        }
    }
}
