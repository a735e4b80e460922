using System.Text.Json;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>
/// Lectura y escritura de archivos JSON con el formato del equipo.
///
/// Leer devuelve null si el archivo no existe. Si existe y no se puede leer, falla:
/// un estado corrompido se deja ver, no se trata como instalación fresca.
/// </summary>
public static class ArchivoJson
{
    public static T? Leer<T>(string ruta) where T : class
    {
        if (!File.Exists(ruta)) return null;
        // Only JSON errors are wrapped. I/O and permission errors propagate as they are.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(ruta), SerializacionEquipo.Opciones); }
        catch (JsonException e) { throw new InvalidDataException($"El archivo {ruta} no es un JSON válido: {e.Message}", e); }
    }

    /// <summary>Escribe a un temporal y lo mueve encima: un estado a medio escribir no existe.</summary>
    public static void Escribir<T>(string ruta, T valor)
    {
        var dir = Path.GetDirectoryName(ruta);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits beside the target, so the move is a rename on the same volume. It
        // replaces the file in one step.
        var tmp = ruta + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(valor, SerializacionEquipo.Opciones));
        File.Move(tmp, ruta, overwrite: true);
    }
}
