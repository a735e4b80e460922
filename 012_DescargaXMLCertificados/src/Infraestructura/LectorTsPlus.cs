namespace DescargaXML.Certificados.Infraestructura;

/// <summary>
/// Lee la carpeta de certificados de TS Plus: cada .pfx/.p12 es un PKCS#12, cada .crt con el .key
/// del mismo nombre es un par PEM, y todo lo demás se devuelve como no usable para mostrarlo.
/// </summary>
public static class LectorTsPlus
{
    public static IReadOnlyList<ArchivoTsPlus> Leer(string carpeta)
    {
        List<string> rutas = [.. Directory.EnumerateFiles(carpeta)];
        var porNombre = rutas.ToDictionary(r => Path.GetFileName(r), StringComparer.OrdinalIgnoreCase);
        List<ArchivoTsPlus> archivos = [];
        foreach (var ruta in rutas)
        {
            var nombre = Path.GetFileName(ruta);
            var extension = Path.GetExtension(ruta).ToLowerInvariant();
            var pareja = Path.GetFileNameWithoutExtension(ruta) + (extension == ".crt" ? ".key" : ".crt");
            try
            {
                switch (extension)
                {
                    case ".pfx" or ".p12":
                        archivos.Add(new PkcsTsPlus(nombre, File.ReadAllBytes(ruta)));
                        break;
                    case ".crt" when porNombre.TryGetValue(pareja, out var llave):
                        archivos.Add(new ParPemTsPlus(nombre, File.ReadAllBytes(ruta), File.ReadAllBytes(llave)));
                        break;
                    case ".crt":
                        archivos.Add(new ArchivoNoUsableTsPlus(nombre, $"falta su llave {pareja}"));
                        break;
                    // The key of a pair travels with its .crt.
                    case ".key" when porNombre.ContainsKey(pareja):
                        break;
                    case ".key":
                        archivos.Add(new ArchivoNoUsableTsPlus(nombre, $"es una llave sin su certificado {pareja}"));
                        break;
                    default:
                        archivos.Add(new ArchivoNoUsableTsPlus(nombre, "no es un .pfx ni un par .crt/.key"));
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                archivos.Add(new ArchivoNoUsableTsPlus(nombre, $"no se pudo leer ({ex.GetType().Name})"));
            }
        }
        return archivos;
    }
}
