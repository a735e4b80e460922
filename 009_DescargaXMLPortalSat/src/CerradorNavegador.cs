using System.Diagnostics;
using System.IO;

namespace DescargaXML.PortalSat;

/// <summary>
/// Cierra los procesos cuyo ejecutable vive DENTRO de una carpeta dada.
///
/// Un «taskkill/im chrome.exe» global también cerraría el Chrome que el operador tenga abierto. Aquí solo caen
/// los procesos que pertenecen a la instalación propia, tengan el nombre que tengan.
/// </summary>
public static class CerradorNavegador
{
    /// <summary>
    /// ¿Está el ejecutable <paramref name="rutaEjecutable"/> dentro de esa carpeta?
    ///
    /// La barra final evita que <c>C:\ms-playwright</c> atrape también a
    /// <c>C:\ms-playwright-extra</c>; y la raíz directa de una unidad se rechaza porque
    /// <c>GetPathRoot</c> ya devuelve con barra y el <see cref="Path.TrimEndingDirectorySeparator(string)"/> no la
    /// quita — sin ese rechazo, «D:\» atrapa «D:\algo\chrome.exe» y cierra el Chrome del operador.
    /// </summary>
    public static bool EstaDentro(string? rutaEjecutable, string carpeta)
    {
        if (string.IsNullOrEmpty(rutaEjecutable) || string.IsNullOrWhiteSpace(carpeta)) return false;
        // GetFullPath resolves relative segments and "..", so both sides are compared as absolute
        // paths.
        var raiz = Path.TrimEndingDirectorySeparator(Path.GetFullPath(carpeta));

        if (Path.GetPathRoot(raiz) is { } gemelo
            && Path.TrimEndingDirectorySeparator(gemelo) == raiz)
            return false;

        // "C:\ms-playwright" becomes the prefix "C:\ms-playwright\", compared ignoring case. The
        // folder itself never matches, only what lies beneath it.
        return Path.GetFullPath(rutaEjecutable).StartsWith(raiz + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cierra los procesos cuyo ejecutable vive dentro de <paramref name="carpeta"/>. Devuelve cuántos.</summary>
    public static int CerrarProcesosEn(string carpeta)
    {
        var cerrados = 0;
        // A blank folder returns 0 before any process is enumerated.
        if (string.IsNullOrWhiteSpace(carpeta)) return 0;

        foreach (var p in Process.GetProcesses())
        {
            using (p) // GetProcesses devuelve objetos Process que hay que liberar uno a uno
            {
                try
                {
                    // MainModule no se puede leer en todos los procesos (AccessDenied): ahí no hay nada que cerrar.
                    if (!EstaDentro(p.MainModule?.FileName, carpeta)) continue;
                    // The whole tree goes, so child processes die too. Only roots whose Kill did
                    // not throw are counted.
                    p.Kill(entireProcessTree: true);
                    cerrados++;
                }
                catch
                {
                    // Los que no se puede tocar, no son nuestros.
                }
            }
        }

        return cerrados;
    }
}
