using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Pelterio.Actualizaciones.Cliente.Contrato;
using Pelterio.Actualizaciones.Cliente.Equipo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>
/// La versión que corre el sitio de Control Agent hoy. Si no se sabe, deja al instalador elegir
/// Actualizar (misma base) o Reinstalar en blanco.
/// </summary>
public static class VersionInstalada
{
    /// <summary>
    /// De dónde viene, en orden de confianza:
    ///   1. El <c>manifiesto-instalado.json</c>, si el <c>actualizador.json</c> de su carpeta atiende este sitio.
    ///   2. El ensamblado <c>DescargaXML.Web.dll</c> del sitio.
    ///   3. La versión del <c>version.json</c> del paquete.
    /// 0.0.0 si nada de eso se puede leer.
    /// </summary>
    public static Version Leer(string carpetaSitio, string rutaManifiestoInstalado, string versionJson)
    {
        // El manifiesto solo cuenta si el actualizador de su carpeta atiende esta misma carpeta de sitio.
        var v = ManifiestoEsDeEsteSitio(carpetaSitio, rutaManifiestoInstalado) ? DelManifiesto(rutaManifiestoInstalado) : null;
        if (v is null)
        {
            v = DelEnsamblado(carpetaSitio);
            if (v is null)
            {
                // The last resort is the package's own version. Unparseable text gives 0.0.0.
                return Version.TryParse(versionJson, out var v2) ? Tres(v2) : new Version(0, 0, 0);
            }
        }
        return v;
    }

    /// <summary>
    /// A manifest whose updater folder serves another site is ignored, so one site's version is
    /// never reported for a different site.
    /// </summary>
    private static bool ManifiestoEsDeEsteSitio(string carpetaSitio, string rutaManifiestoInstalado) =>
        LeerActualizador(rutaManifiestoInstalado) is { } actualizador && MismaCarpeta(actualizador.CarpetaSitio, carpetaSitio);

    /// <summary>El <c>actualizador.json</c> del manifiesto o null si no hay o no se pudo leer.</summary>
    public static ConfiguracionActualizador? LeerActualizador(string rutaManifiestoInstalado)
    {
        var carpeta = Path.GetDirectoryName(rutaManifiestoInstalado);
        // A path with no directory part, or a root, gives null or empty here, so there is no
        // updater to read.
        if (string.IsNullOrEmpty(carpeta))
        {
            return null;
        }
        var ruta = new RutasActualizador(carpeta).ActualizadorJson;
        if (!File.Exists(ruta))
        {
            return null;
        }
        try
        {
            return ConfiguracionActualizador.Leer(ruta);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable or malformed actualizador.json counts as absent, so the manifest is
            // skipped rather than failing the install.
            return null;
        }
    }

    /// <summary>
    /// Que dos rutas son la misma carpeta: sin distinguir mayúsculas y sin la diagonal final.
    /// </summary>
    public static bool MismaCarpeta(string a, string b)
    {
        // GetFullPath resolves relative parts and the trim drops trailing separators, so C:\Sitio\
        // and C:\Sitio compare as the same folder.
        static string Norm(string r) => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            // Compared without case, as Windows paths are.
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // An empty or invalid path never matches anything.
            return false;
        }
    }

    private static Version? DelManifiesto(string ruta)
    {
        if (!File.Exists(ruta))
        {
            return null;
        }
        try
        {
            var sobre = SobreManifiesto.DeSerializado(File.ReadAllText(ruta));
            if (sobre is null)
            {
                return null;
            }
            // The envelope holds the manifest as base64 JSON. Bad base64 throws FormatException,
            // which is caught below as an unreadable manifest.
            var datos = Convert.FromBase64String(sobre.Datos);
            var dato = JsonSerializer.Deserialize<ManifiestoVersion>(datos, SerializacionActualizaciones.Opciones);
            return Version.TryParse(dato?.Version, out var v) ? Tres(v) : null;
        }
        catch (Exception ex) when (ex is IOException or FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    private static Version? DelEnsamblado(string carpetaSitio)
    {
        var dll = Path.Combine(carpetaSitio, "DescargaXML.Web.dll");
        if (!File.Exists(dll))
        {
            return null;
        }
        try
        {
            return Version.TryParse(FileVersionInfo.GetVersionInfo(dll).FileVersion, out var v) ? Tres(v) : null;
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>El contrato del manifiesto pide tres segmentos; el FileVersion trae cuatro.</summary>
    private static Version Tres(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
