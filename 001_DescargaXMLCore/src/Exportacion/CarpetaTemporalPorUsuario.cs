using System.Security.Cryptography;
using System.Text;

namespace DescargaXML.Core.Exportacion;

/// <summary>
/// Root layout is a 16-character uppercase hex user folder, each holding 32-character lowercase hex
/// request folders. Pruning touches nothing else.
/// </summary>
public abstract class CarpetaTemporalPorUsuario
{
    protected string Raiz { get; }

    protected CarpetaTemporalPorUsuario(string raiz)
    {
        // Resolving the full path once fixes a relative root against the working directory at
        // construction time.
        Raiz = Path.GetFullPath(raiz);
        Directory.CreateDirectory(Raiz);
    }

    public static string NombreCarpetaUsuario(string usuario)
    {
        // Trimming and lowercasing send "User" and " user " to the same folder. Keeping the first
        // 16 uppercase hex characters keeps 64 bits of the SHA-256 hash and matches
        // EsNombreCarpetaUsuarioValido.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(usuario.Trim().ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..16];
    }

    protected string DirUsuario(string usuario) => Path.Combine(Raiz, NombreCarpetaUsuario(usuario));
    /// <summary>
    /// The "N" format gives 32 lowercase hex digits without hyphens, which is what
    /// EsNombreSolicitudValido expects.
    /// </summary>
    protected string DirSolicitud(string usuario, Guid id) => Path.Combine(DirUsuario(usuario), id.ToString("N"));

    public void BorrarUsuario(string usuario)
    {
        var carpeta = DirUsuario(usuario);
        try
        {
            if (!Directory.Exists(carpeta)) return;
            // Solo se borran subcarpetas de solicitud (32 hex).
            foreach (var dir in Directory.GetDirectories(carpeta))
                if (EsNombreSolicitudValido(Path.GetFileName(dir)))
                    BorrarSolicitud(dir);
            // Carpeta de usuario conservada si queda algo (solicitud bloqueada o
            // material ajeno que pueda haber aparecido en la vida del servicio).
            IntentarBorrar(carpeta, recursive: false);
        }
        catch (DirectoryNotFoundException) { /* condición de carrera inocua */ }
    }

    public int BorrarVencidos(DateTime ahoraUtc, TimeSpan vigencia)
    {
        var borradas = 0;
        try
        {
            // Carpeta por carpeta y estado por estado: el recorrido nunca muere
            // entero a mitad (un DirectoryNotFoundException a media lista no deja
            // toda la raíz sin podar).
            foreach (var userDir in Directory.GetDirectories(Raiz))
            {
                if (!EsNombreCarpetaUsuarioValido(Path.GetFileName(userDir))) continue;
                try
                {
                    foreach (var sol in Directory.GetDirectories(userDir))
                    {
                        if (!EsNombreSolicitudValido(Path.GetFileName(sol))) continue;
                        // Age comes from meta.json, or the folder creation time if it cannot be
                        // read. A request exactly vigencia old is deleted: created at 10:00 with a
                        // 2 h validity, it goes at 12:00.
                        if (ahoraUtc - (LeerCreadaUtc(sol) ?? Directory.GetCreationTimeUtc(sol)) < vigencia) continue;
                        // Only requests removed completely are counted.
                        if (BorrarSolicitud(sol)) borradas++;
                    }
                }
                catch (DirectoryNotFoundException) { continue; }
                try
                {
                    // The folder goes only when it is empty. Because the delete is non-recursive,
                    // an entry appearing in the meantime makes it fail quietly.
                    if (!Directory.EnumerateFileSystemEntries(userDir).Any())
                        IntentarBorrar(userDir, recursive: false);
                }
                catch (DirectoryNotFoundException) { /* condición de carrera inocua */ }
            }
        }
        catch (DirectoryNotFoundException) { /* nada que podar */ }
        return borradas;
    }

    private static bool EsNombreCarpetaUsuarioValido(string? nombre)
        => nombre is not null && nombre.Length == 16
           && nombre.All(static c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'));

    private static bool EsNombreSolicitudValido(string? nombre)
        => nombre is not null && nombre.Length == 32
           && nombre.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Borra una carpeta de solicitud archivo a archivo (meta.json los últimos)
    /// para que un zip publicado a medio borrar nunca quede visible como listo.
    /// Devuelve false si algún archivo no se pudo eliminar (sigue bloqueado).
    /// </summary>
    private static bool BorrarSolicitud(string dirSolicitud)
    {
        try
        {
            var meta = Path.Combine(dirSolicitud, "meta.json");
            foreach (var archivo in Directory.GetFiles(dirSolicitud))
            {
                if (string.Equals(Path.GetFileName(archivo), "meta.json", StringComparison.OrdinalIgnoreCase)) continue;
                // Stopping at the first locked file leaves meta.json in place, so the request
                // stays listed and is retried on the next pass.
                if (!IntentarBorrarArchivo(archivo)) return false;
            }
            if (Directory.GetDirectories(dirSolicitud).Length > 0)
                return IntentarBorrar(dirSolicitud); // carpeta colgada inesperada: recursivo
            if (!IntentarBorrarArchivo(meta)) return false;
            return IntentarBorrar(dirSolicitud, recursive: false);
        }
        catch (DirectoryNotFoundException) { return false; /* un paralelo ya la borró: no es éxito de esta poda */ }
    }

    private static bool IntentarBorrarArchivo(string ruta)
    {
        try { File.Delete(ruta); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Borra una carpeta sin que un bloqueo transitorio (otro proceso mirándola
    /// aún durante la descarga) tumbe el disparo del job/limpieza: ya está
    /// borrada o se borrará en la siguiente pasada. No es condición de error.
    /// </summary>
    private static bool IntentarBorrar(string directorio, bool recursive = true)
    {
        try { Directory.Delete(directorio, recursive); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Antigüedad leída de meta.json (creada_utc), no de la fecha de escritura
    /// del directorio: copiar/restaurar el zip o el proceso no deben marcar una
    /// solicitud como recién hecha y dejarla viva indefinidamente.
    /// </summary>
    private static DateTime? LeerCreadaUtc(string dirSolicitud)
    {
        var meta = Path.Combine(dirSolicitud, "meta.json");
        if (!File.Exists(meta)) return null;
        // Disputa benigna hermana de la de LeerMeta: antes de caer a la fecha de
        // creación del directorio se reintenta la lectura.
        for (var intento = 0; intento < 3; intento++)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(meta));
                // A missing, non-string or unparseable CreadaUtc returns null, and the caller then
                // uses the folder creation time.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("CreadaUtc", out var valor)
                    && valor.ValueKind == System.Text.Json.JsonValueKind.String
                    && valor.TryGetDateTime(out var creada))
                    return DateTime.SpecifyKind(creada, creada.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : creada.Kind).ToUniversalTime();
                return null;
            }
            catch (System.Text.Json.JsonException) { return null; }
            catch (IOException) when (intento < 2) { Thread.Sleep(50); }
            catch (IOException) { return null; }
        }
        return null;
    }
}
