/*
 * Stores each user's export requests on disk, one subfolder per request Guid inside the user
 * folder from the base class, holding meta.json, numbered zip packages and an optional error.txt.
 * Writers create a .tmp file and rename it into place, so readers see a whole file or none. A
 * package must first be written at RutaTemporal before Publicar makes it visible. Leer and Listar
 * rebuild an EstadoExportacion from meta.json, deriving each package's CFDI range and checking
 * whether its zip exists.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Exportacion;

public sealed class CarpetaExportaciones : CarpetaTemporalPorUsuario
{
    public static readonly TimeSpan Vigencia = TimeSpan.FromHours(2);

    /// <summary>
    /// Enums are stored by name, and SeleccionLista uses the custom converter below, so meta.json
    /// written by Registrar reads back through LeerMeta.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter(), new SeleccionListaJson() },
    };

    public CarpetaExportaciones(string raiz) : base(raiz) { }

    /// <summary>
    /// Forwards to the base hash, so callers get the same 16-hex folder name without a base-class
    /// reference.
    /// </summary>
    public static string NombreCarpetaUsuario(string usuario)
        => CarpetaTemporalPorUsuario.NombreCarpetaUsuario(usuario);

    public void Registrar(MetaExportacion meta)
    {
        // CreateDirectory makes both the user folder and the request folder if either is missing.
        var carpeta = DirSolicitud(meta.Usuario, meta.Id);
        Directory.CreateDirectory(carpeta);
        var tmp = Path.Combine(carpeta, "meta.json.tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(meta, Json));
        File.Move(tmp, Path.Combine(carpeta, "meta.json"), overwrite: true);
    }

    /// <summary>
    /// Two-digit format: package 3 becomes paquete-03.zip.tmp. Numbers above 99 simply get more
    /// digits.
    /// </summary>
    public string RutaTemporal(string usuario, Guid id, int numero)
        => Path.Combine(DirSolicitud(usuario, id), $"paquete-{numero:00}.zip.tmp");

    public string RutaPaquete(string usuario, Guid id, int numero)
        => Path.Combine(DirSolicitud(usuario, id), $"paquete-{numero:00}.zip");

    /// <summary>
    /// Throws if nothing was written at RutaTemporal. Until this rename, LeerDirectorio reports the
    /// package as not ready.
    /// </summary>
    public void Publicar(string usuario, Guid id, int numero)
        => File.Move(RutaTemporal(usuario, id, numero), RutaPaquete(usuario, id, numero), overwrite: true);

    public void RegistrarError(string usuario, Guid id, string mensaje)
    {
        var carpeta = DirSolicitud(usuario, id);
        // Escritura atómica (mismo patrón que meta.json): un reintento que llega
        // en medio de la escritura no ve un texto a medio escribir.
        var destino = Path.Combine(carpeta, "error.txt");
        var tmp = Path.Combine(carpeta, "error.txt.tmp");
        File.WriteAllText(tmp, mensaje);
        File.Move(tmp, destino, overwrite: true);
    }

    public EstadoExportacion? Leer(string usuario, Guid id)
        => LeerDirectorio(DirSolicitud(usuario, id), usuario, id);

    public IReadOnlyList<EstadoExportacion> Listar(string usuario)
    {
        var carpeta = DirUsuario(usuario);
        if (!Directory.Exists(carpeta)) return Array.Empty<EstadoExportacion>();
        try
        {
            // Only subfolders whose names parse as a Guid in "N" form count. Folders with missing
            // or unreadable meta come back null and are dropped. The list is sorted newest first.
            return Directory.GetDirectories(carpeta)
                .Select(d => Guid.TryParseExact(Path.GetFileName(d), "N", out var id) ? Leer(usuario, id) : null)
                .Where(e => e is not null).Select(e => e!)
                .OrderByDescending(e => e.Meta.CreadaUtc).ToList();
        }
        catch (DirectoryNotFoundException) { return Array.Empty<EstadoExportacion>(); }
    }

    // La ruta de lectura puede disputarse con la publicación (File.Move reemplaza
    // con delete + move) o con la poda; ante IOException se reintenta y, si
    // persiste, la solicitud se omite del listado.
    private static MetaExportacion? LeerMeta(string dirSolicitud)
    {
        var meta = Path.Combine(dirSolicitud, "meta.json");
        if (!File.Exists(meta)) return null;
        // Up to three reads. The first two IOExceptions wait 50 ms and retry, and the third gives
        // null. Malformed JSON gives null at once, with no retry.
        for (var intento = 0; intento < 3; intento++)
        {
            try
            {
                return JsonSerializer.Deserialize<MetaExportacion>(File.ReadAllText(meta), Json);
            }
            catch (JsonException) { return null; }
            catch (IOException) when (intento < 2) { Thread.Sleep(50); }
            catch (IOException) { return null; }
        }
        return null;
    }

    private EstadoExportacion? LeerDirectorio(string dir, string usuario, Guid id)
    {
        var meta = LeerMeta(dir);
        if (meta is null) return null;
        // Packages hold 500 CFDI each. With TotalCfdi 1200 and TotalPaquetes 3, package 3 covers
        // 1001 to 1200. A package is ready only once its final zip exists.
        var paquetes = Enumerable.Range(1, meta.TotalPaquetes)
            .Select(n => new EstadoPaquete(n, File.Exists(RutaPaquete(usuario, id, n)),
                PrimerCfdi: (n - 1) * 500 + 1,
                UltimoCfdi: Math.Min(n * 500, meta.TotalCfdi))).ToList();
        string? error = null;
        var errorPath = Path.Combine(dir, "error.txt");
        if (File.Exists(errorPath))
        {
            // Carrera benigna hermana: la ventana de reemplazo atómico del archivo.
            try { error = File.ReadAllText(errorPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = null; }
        }
        return new EstadoExportacion(meta, paquetes, error);
    }

    private sealed class SeleccionListaJson : JsonConverter<SeleccionLista>
    {
        /// <summary>
        /// A missing or unknown Modo falls back to Todas. A Valores that is not an array becomes an
        /// empty list, and null entries become empty strings.
        /// </summary>
        public override SeleccionLista Read(ref Utf8JsonReader lector, Type tipo, JsonSerializerOptions opciones)
        {
            using var doc = JsonDocument.ParseValue(ref lector);
            var e = doc.RootElement;
            var modo = ModoSeleccion.Todas;
            if (e.TryGetProperty("Modo", out var modoEl) && Enum.TryParse<ModoSeleccion>(modoEl.GetString(), out var parsed))
                modo = parsed;
            var valores = e.TryGetProperty("Valores", out var valEl) && valEl.ValueKind == JsonValueKind.Array
                ? valEl.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                : new List<string>();
            return modo switch
            {
                ModoSeleccion.Ninguna => SeleccionLista.Ninguna,
                ModoSeleccion.Incluir => SeleccionLista.Incluir(valores),
                ModoSeleccion.Excluir => SeleccionLista.Excluir(valores),
                _ => SeleccionLista.Todas,
            };
        }

        /// <summary>
        /// Writes the same Modo/Valores shape that Read expects. Modo is written by enum name.
        /// </summary>
        public override void Write(Utf8JsonWriter escritor, SeleccionLista valor, JsonSerializerOptions opciones)
        {
            escritor.WriteStartObject();
            escritor.WriteString("Modo", valor.Modo.ToString());
            escritor.WriteStartArray("Valores");
            foreach (var v in valor.Valores) escritor.WriteStringValue(v);
            escritor.WriteEndArray();
            escritor.WriteEndObject();
        }
    }
}
