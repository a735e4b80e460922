/*
 * Reads a JSON inventory of third-party components from a folder and serves license files from its
 * licencias subfolder. The component list and the set of allowed file names are both built lazily
 * on first use. The set is derived from the list, so the first call to Texto or Tamano also reads
 * and parses the JSON. A file is only touched when its name appears in the inventory as a license
 * text or a notice. Private row classes carry the raw JSON, and Cargar turns their nulls into
 * empty strings or empty lists.
 */
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace DescargaXML.Web.Legal;

/// <summary>Paquete incrustado dentro de una dependencia (ej. react-dom embebido en react).</summary>
public sealed record PaqueteLegal(string Id, string Version, string? Url);

/// <summary>
/// Un componente/dependencia listado en <c>Legal/componentes.json</c>. Lo que hay que mostrar
/// para cumplir con su licencia.
/// </summary>
public sealed record ComponenteLegal(
    string Nombre,
    string Version,
    string Licencia,
    string Copyright,
    string Url,
    string TextoLicencia,
    IReadOnlyList<string> Avisos,
    string? Nota,
    string Carpeta,
    IReadOnlyList<PaqueteLegal> Paquetes,
    string? TituloTexto = null);

/// <summary>
/// Carga <c>Legal/componentes.json</c> y sirve el texto de cada licencia guardada en
/// <c>Legal/licencias/</c>.
/// </summary>
public sealed class ServicioComponentesLegales
{
    /// <summary>
    /// Root folder that holds componentes.json and the licencias subfolder.
    /// </summary>
    private readonly string _carpeta;
    /// <summary>
    /// Lazy with a value factory uses the default thread-safe mode, so Cargar runs once. If it
    /// throws, for example on a missing or malformed JSON file, the same exception is cached and
    /// rethrown on every later access.
    /// </summary>
    private readonly Lazy<IReadOnlyList<ComponenteLegal>> _componentes;
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so "MIT.txt" and "mit.txt" count as
    /// different names.
    /// </summary>
    private readonly Lazy<IReadOnlySet<string>> _archivos;

    public ServicioComponentesLegales(string carpeta)
    {
        _carpeta = carpeta;
        _componentes = new Lazy<IReadOnlyList<ComponenteLegal>>(Cargar);
        // TextoLicencia may be null, and OfType<string> drops those nulls. A notice file shared by
        // several components is stored once in the set.
        _archivos = new Lazy<IReadOnlySet<string>>(() => new HashSet<string>(
            _componentes.Value.SelectMany(c => new[] { c.TextoLicencia }.Concat(c.Avisos)).OfType<string>(),
            StringComparer.Ordinal));
    }

    /// <summary>
    /// Hosted variant: the folder is the content root plus "Legal".
    /// </summary>
    public ServicioComponentesLegales(IWebHostEnvironment entorno)
        : this(Path.Combine(entorno.ContentRootPath, "Legal"))
    {
    }

    public IReadOnlyList<ComponenteLegal> Componentes => _componentes.Value;

    /// <summary>Texto de la licencia (solo de nombres del inventario, sin recorrido de disco).</summary>
    public string? Texto(string archivo)
    {
        // Only names listed in the inventory pass this check, so a value such as "../x" is
        // rejected before any path is built.
        if (string.IsNullOrEmpty(archivo) || !_archivos.Value.Contains(archivo))
        {
            return null;
        }

        string ruta = Path.Combine(_carpeta, "licencias", archivo);
        // A name that is in the inventory but has no file on disk also gives null, just like an
        // unknown name.
        return File.Exists(ruta) ? File.ReadAllText(ruta) : null;
    }

    /// <summary>Tamaño del archivo, para mostrarlo y detener un archivo fuera de lo normal.</summary>
    public long Tamano(string archivo)
    {
        string ruta = Path.Combine(_carpeta, "licencias", archivo);
        // Returns -1 when the name is unknown or the file is missing. Because of the && order, the
        // disk is not checked for names outside the inventory.
        return _archivos.Value.Contains(archivo) && File.Exists(ruta) ? new FileInfo(ruta).Length : -1;
    }

    private IReadOnlyList<ComponenteLegal> Cargar()
    {
        string ruta = Path.Combine(_carpeta, "componentes.json");
        string json = File.ReadAllText(ruta);
        // A JSON literal null deserializes to null and raises the exception below. An empty file
        // makes the serializer throw instead.
        var filas = JsonSerializer.Deserialize<List<Fila>>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? throw new InvalidOperationException("componentes.json vacío.");

        return filas.Select(f => new ComponenteLegal(
            f.Nombre ?? "",
            f.Version ?? "",
            f.Licencia ?? "",
            f.Copyright ?? "",
            f.Url ?? "",
            f.TextoLicencia,
            f.Avisos ?? [],
            f.Nota,
            f.Carpeta,
            (f.Paquetes ?? [])
                .Select(p => new PaqueteLegal(p.Id ?? "", p.Version ?? "", p.Url))
                .ToList(),
            f.TituloTexto)).ToList();
    }

    /// <summary>
    /// Mutable row shape whose properties map to the camelCase keys in the JSON.
    /// </summary>
    private sealed class Fila
    {
        [System.Text.Json.Serialization.JsonPropertyName("nombre")] public string? Nombre { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("version")] public string? Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("licencia")] public string? Licencia { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("copyright")] public string? Copyright { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("url")] public string? Url { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("textoLicencia")] public string? TextoLicencia { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("avisos")] public List<string>? Avisos { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("nota")] public string? Nota { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("carpeta")] public string? Carpeta { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("paquetes")] public List<FilaPaquete>? Paquetes { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("tituloTexto")] public string? TituloTexto { get; set; }
    }

    private sealed class FilaPaquete
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public string? Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("version")] public string? Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("url")] public string? Url { get; set; }
    }
}
