using System.Text.Json;
using Microsoft.Data.SqlClient;
using DescargaXML.Core.Security;

namespace DescargaXML.Core.Instalacion;

/// <summary>
/// Los datos de una instalación, guardados como <c>instalacion.json</c>.
/// La contraseña de SQL va cifrada con la llave maestra.
/// </summary>
public sealed class ConfiguracionInstalacion
{
    public string Version { get; set; } = string.Empty;
    public string Sitio { get; set; } = string.Empty;
    public string AppPool { get; set; } = string.Empty;
    public SqlInstalacion Sql { get; set; } = new();
    public DalrirenInstalacion Dalriren { get; set; } = new();
    public DateTimeOffset InstaladoEl { get; set; }
    public DateTimeOffset? ActualizadoEl { get; set; }

    /// <summary>Puerto al que quedó publicado el sitio de la instalación.</summary>
    public int Puerto { get; set; }

    /// <summary>
    /// Si esta instalación procesa los jobs de Hangfire: <c>true</c>/<c>false</c> lo fuerza, <c>null</c> no escribe ningún valor.
    /// </summary>
    public bool? ProcesarJobs { get; set; }

    public string? DireccionAcceso { get; set; }

    public const string NombreArchivo = "instalacion.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Lee y valida el archivo: que no esté vacío ni le falten campos.</summary>
    public static ConfiguracionInstalacion Leer(string ruta)
    {
        ConfiguracionInstalacion? config;
        try
        {
            // Only a JSON syntax error is rewrapped. A missing or unreadable file throws its own
            // I/O exception.
            config = JsonSerializer.Deserialize<ConfiguracionInstalacion>(File.ReadAllText(ruta), Json);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"{NombreArchivo} ({ruta}) no es un JSON válido: {error.Message}", error);
        }
        // The deserializer returns null only when the file holds the JSON literal null.
        if (config is null)
            throw new InvalidDataException($"{NombreArchivo} ({ruta}) está vacío.");

        Exigir(config.Sitio, nameof(Sitio), ruta);
        Exigir(config.AppPool, nameof(AppPool), ruta);
        // Sql is null when the JSON says "Sql": null. The ?. lets Exigir report the missing field
        // instead of throwing NullReferenceException.
        Exigir(config.Sql?.Servidor, "Sql.Servidor", ruta);
        Exigir(config.Sql?.Base, "Sql.Base", ruta);
        Exigir(config.Sql?.Usuario, "Sql.Usuario", ruta);
        Exigir(config.Sql?.PasswordCifrado, "Sql.PasswordCifrado", ruta);
        // An absent Puerto deserializes as 0 and fails here.
        if (config.Puerto is < 1 or > 65535)
            throw new InvalidDataException($"{NombreArchivo} ({ruta}): Puerto inválido ({config.Puerto}).");

        // A null Dalriren is replaced so later reads of Dalriren.BaseUrl never hit null.
        config.Dalriren ??= new DalrirenInstalacion();
        return config;
    }

    /// <summary>
    /// Writes indented JSON and overwrites the file without validating it.
    /// </summary>
    public void Guardar(string ruta) => File.WriteAllText(ruta, JsonSerializer.Serialize(this, Json));

    /// <summary>
    /// Arma las cadenas que la app y Dalriren usan. Falla cuando la llave no es la de la instalación — se ve al cambiarla, sin esperar a que alguien descargue un XML.
    /// </summary>
    public ConexionesSql ArmarConexiones(ISecretProtector protector)
    {
        // Decrypts first, so a wrong key throws before any string is built.
        var password = Descifrar(protector);
        return new ConexionesSql(
            AppDb: Cadena(Sql.Base, password, soloLectura: false),
            PlantillaAdd: Plantilla("document_" + MarcadorBase + "_metadata", password),
            Directorio: Cadena("DB_Directory", password, soloLectura: true),
            Generales: Cadena("GeneralesSQL", password, soloLectura: true),
            PlantillaContabilidad: Plantilla(MarcadorBase, password));
    }

    /// <summary>
    /// Esta misma instalación con otro usuario y su contraseña ya cifrada.
    /// </summary>
    public ConfiguracionInstalacion ConCredenciales(string usuario, string passwordPlano, ISecretProtector protector)
    {
        // MemberwiseClone is shallow. Sql and Dalriren get new instances so the copy shares neither
        // with this object.
        var copia = (ConfiguracionInstalacion)MemberwiseClone();
        copia.Sql = new SqlInstalacion
        {
            Servidor = Sql.Servidor,
            Base = Sql.Base,
            Usuario = usuario,
            PasswordCifrado = protector.Protect(passwordPlano),
        };
        // De Dalriren solo se conserva BaseUrl.
        copia.Dalriren = new DalrirenInstalacion { BaseUrl = Dalriren.BaseUrl };
        return copia;
    }

    /// <summary>
    /// Los valores de configuración de la instalación (la clave "Hangfire:ProcesarJobs" solo si está definida).
    /// </summary>
    public IReadOnlyDictionary<string, string> ValoresConfiguracion(ISecretProtector protector)
    {
        // Decrypts the password, so it throws the same InvalidOperationException when the key is
        // wrong.
        var conexiones = ArmarConexiones(protector);
        var valores = new Dictionary<string, string>
        {
            ["ConnectionStrings:AppDb"] = conexiones.AppDb,
            ["Dalriren:PlantillaConexionAdd"] = conexiones.PlantillaAdd,
            ["Dalriren:ConexionDirectorio"] = conexiones.Directorio,
            ["Dalriren:ConexionGenerales"] = conexiones.Generales,
            ["Dalriren:PlantillaConexionContabilidad"] = conexiones.PlantillaContabilidad,
            ["Dalriren:BaseUrl"] = Dalriren.BaseUrl,
        };
        // Null adds no key at all, rather than writing "false".
        if (ProcesarJobs is { } procesarJobs)
            valores["Hangfire:ProcesarJobs"] = procesarJobs ? "true" : "false";
        return valores;
    }

    private string Descifrar(ISecretProtector protector)
    {
        // Only these three exception types become the key message. Any other exception propagates
        // unchanged.
        try { return protector.Unprotect(Sql.PasswordCifrado); }
        catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or FormatException or ArgumentException)
        {
            throw new InvalidOperationException(
                "No se pudo descifrar la contraseña de SQL de instalacion.json: la llave maestra " +
                "(variable DESCARGAXML_MASTER_KEY) no es la que se usó al instalar.", error);
        }
    }

    private string Cadena(string baseDatos, string password, bool soloLectura)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Sql.Servidor,
            InitialCatalog = baseDatos,
            UserID = Sql.Usuario,
            Password = password,
            TrustServerCertificate = true,
        };
        // Only the DALRIREN databases are opened read-only. AppDb stays read-write.
        if (soloLectura)
            builder.ApplicationIntent = ApplicationIntent.ReadOnly;
        return builder.ConnectionString;
    }

    // Las cadenas de las bases DALRIREN son plantillas para string.Format: las llaves se escapan y el marcador de la base queda como {0}.
    private string Plantilla(string baseConMarcador, string password) => Cadena(baseConMarcador, password, soloLectura: true)
        .Replace("{", "{{").Replace("}", "}}")
        .Replace(MarcadorBase, "{0}");

    /// <summary>
    /// This text must not appear in the server, user or password, or it too would become {0}.
    /// Braces are escaped before it is replaced, otherwise the {0} would be doubled.
    /// </summary>
    private const string MarcadorBase = "XMLAGENTBASE7F3A9C";

    private static void Exigir(string? valor, string campo, string ruta)
    {
        // Whitespace-only counts as missing.
        if (string.IsNullOrWhiteSpace(valor))
            throw new InvalidDataException($"{NombreArchivo} ({ruta}): falta el campo {campo}.");
    }
}
