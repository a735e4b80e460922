/*
 * Adopts a site that was installed by hand by writing an instalacion.json file next to it. It
 * refuses if the folder is missing or already has that file, and it needs the machine master key
 * to encrypt the SQL password. It prompts for the site, pool, port, SQL and ADD details, tests
 * three connections and checks for sysadmin before writing anything. The file is saved, restricted
 * to the app pool identity, read back and decrypted to confirm the round trip. Any failure deletes
 * the file so the site stays as it was, and the app is registered only after that check passes.
 */
using System.IO;
using System.Text.Json;
using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using Microsoft.Data.SqlClient;

namespace DescargaXML.Instalador.Pasos;

/// <summary>
/// Adopta un sitio instalado a mano (sin instalacion.json): guarda su configuración
/// con la contraseña de SQL cifrada con la llave maestra.
/// </summary>
public sealed class Adopcion
{
    private readonly IConsola _c;
    private readonly ISistema _sistema;
    private readonly ISqlAdmin _sql;
    private readonly string _versionTexto;
    private readonly RegistroAplicacion _registro;

    public Adopcion(IConsola consola, ISistema sistema, ISqlAdmin sql,
        string versionTexto, RegistroAplicacion registro)
    {
        _c = consola; _sistema = sistema; _sql = sql; _versionTexto = versionTexto;
        _registro = registro;
    }

    public async Task EjecutarAsync()
    {
        _c.Escribir("Modo Adopción: convertir un sitio instalado a mano al modo instalador");
        _c.Escribir("");
        var carpeta = _c.Preguntar("Carpeta del sitio", "C:\\inetpub\\wwwroot\\DescargaXML");
        if (!Directory.Exists(carpeta))
            throw new ErrorInstalacion($"No existe la carpeta {carpeta}.");

        var rutaJson = Path.Combine(carpeta, "instalacion.json");
        // An existing file means the site is already in installer mode. Adopting it again would
        // overwrite that configuration.
        if (File.Exists(rutaJson))
            throw new ErrorInstalacion(
                "Este sitio ya tiene instalacion.json; usa Actualizar o Reparar.");

        var sitio = _c.Preguntar("Sitio IIS", "DescargaXML");
        var appPool = _c.Preguntar("App pool", sitio);
        // A failed parse and an out-of-range value are both rejected here. For example, "abc", "0"
        // and "70000" all stop the adoption.
        if (!int.TryParse(_c.Preguntar("Puerto", "8083"), out var puerto) || puerto < 1 || puerto > 65535)
            throw new ErrorInstalacion("Puerto inválido (debe estar entre 1 y 65535).");
        var servidor = _c.Preguntar("Servidor SQL", "localhost");
        var baseDatos = _c.Preguntar("Base de datos", "PelterioXmlAgent");
        var usuario = _c.Preguntar("Usuario SQL", "sa");
        var password = _c.PreguntarSecreto("Contraseña de SQL");
        var urlAdd = _c.Preguntar("URL del ADD", "http://127.0.0.1:9080/dalriren");

        _c.Escribir("");
        var masterKey = _sistema.LeerVariableMaquina("DESCARGAXML_MASTER_KEY");
        if (string.IsNullOrWhiteSpace(masterKey))
            throw new ErrorInstalacion(
                "Este servidor no tiene DESCARGAXML_MASTER_KEY; "
                + "adoptar solo funciona sobre un sitio que ya corre. Sin la llave maestra no se puede cifrar la contraseña.");

        // The same protector encrypts the password for the file and later decrypts the saved copy
        // to verify it.
        var protector = new AesGcmSecretProtector(masterKey);
        var cadenaAppDb = ArmaCadena(servidor, baseDatos, usuario, password, soloLectura: false);
        // GeneralesSQL and DB_Directory use the same credentials as the Control Agent database,
        // but their strings carry ReadOnly application intent.
        var cadenaGenerales = ArmaCadena(servidor, "GeneralesSQL", usuario, password, soloLectura: true);
        var cadenaDirectorio = ArmaCadena(servidor, "DB_Directory", usuario, password, soloLectura: true);

        _c.Escribir("Probando conexiones…");
        // The connections are tested in order, and the first failure stops the adoption before any
        // file exists.
        var error = await _sql.ProbarAsync(cadenaAppDb);
        if (error != null) throw new ErrorInstalacion($"No pudo conectar a la base de Control Agent: {error}");
        _c.Escribir("  ✓ Base de Control Agent");

        error = await _sql.ProbarAsync(cadenaGenerales);
        if (error != null) throw new ErrorInstalacion($"No pudo conectar a GeneralesSQL: {error}");
        _c.Escribir("  ✓ GeneralesSQL");

        error = await _sql.ProbarAsync(cadenaDirectorio);
        if (error != null) throw new ErrorInstalacion($"No pudo conectar a DB_Directory: {error}");
        _c.Escribir("  ✓ DB_Directory");

        // The sysadmin check runs against master, derived from the Control Agent connection
        // string, with both boolean arguments set to false.
        await EjecucionInstalacion.AsegurarSysadminAsync(_sql, Cadenas.MasterDesde(cadenaAppDb), false, false);

        var info = new ConfiguracionInstalacion
        {
            Version = _versionTexto,
            InstaladoEl = DateTimeOffset.Now,
            Sitio = sitio,
            AppPool = appPool,
            Puerto = puerto,
            Sql = new SqlInstalacion
            {
                Servidor = servidor,
                Base = baseDatos,
                Usuario = usuario,
                PasswordCifrado = protector.Protect(password),
            },
            Dalriren = new DalrirenInstalacion { BaseUrl = urlAdd },
            ProcesarJobs = LeerProcesarJobsPublicado(carpeta),
        };

        _c.Escribir("");
        try
        {
            info.Guardar(rutaJson);
            _sistema.ProtegerArchivo(rutaJson, $"IIS APPPOOL\\{appPool}");
            var leido = ConfiguracionInstalacion.Leer(rutaJson);
            // Decrypting what was read back proves the stored ciphertext matches the typed
            // password. A mismatch is thrown so it takes the same cleanup path as any other
            // failure.
            if (protector.Unprotect(leido.Sql.PasswordCifrado) != password)
                throw new InvalidOperationException(
                    "No se pudo verificar la contraseña cifrada tras guardar instalacion.json.");
        }
        catch (Exception ex)
        {
            try
            {
                // Removing the partial file keeps the site in manual mode. If the removal fails
                // too, both messages are reported together.
                if (File.Exists(rutaJson)) File.Delete(rutaJson);
            }
            catch (Exception limpiar)
            {
                throw new ErrorInstalacion(
                    $"No se pudo dejar instalacion.json listo; no se dejó ningún cambio. Detalle: {ex.Message}\n" +
                    $"(Al intentar limpiar: {limpiar.Message})");
            }
            throw new ErrorInstalacion(
                $"No se pudo dejar instalacion.json listo; no se dejó ningún cambio. Detalle: {ex.Message}");
        }

        _c.Escribir($"Listo. Reinicia el app pool {appPool} para que Control Agent use el usuario {usuario}.");
        _c.Escribir("Para regresar: borra " + rutaJson + " y reinicia el app pool.");
        // Registration happens only after the file has been saved and verified.
        _registro.RegistrarOAvisar(carpeta, sitio, _versionTexto, new ProgresoConsola(_c));
    }

    // Solo un "false" explícito en Hangfire:ProcesarJobs del appsettings.json publicado
    // se respeta; cualquier otra cosa deja el valor sin fijar.
    private static bool? LeerProcesarJobsPublicado(string carpeta)
    {
        var ruta = Path.Combine(carpeta, "appsettings.json");
        if (!File.Exists(ruta)) return null;
        try
        {
            // Comments and trailing commas are accepted, so a hand-edited file still parses.
            var opciones = new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            };
            using var doc = JsonDocument.Parse(File.ReadAllText(ruta), opciones);
            if (doc.RootElement.TryGetProperty("Hangfire", out var hangfire)
                && hangfire.TryGetProperty("ProcesarJobs", out var procesar)
                && (procesar.ValueKind == JsonValueKind.False
                    || procesar.ValueKind == JsonValueKind.String
                       && string.Equals(procesar.GetString(), "false", StringComparison.OrdinalIgnoreCase)))
                return false;
            return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only parse, I/O and permission errors are converted. Other exceptions propagate
            // unchanged.
            throw new ErrorInstalacion($"No pude leer {ruta}; no se cambió nada. {ex.Message}");
        }
    }

    private static string ArmaCadena(string servidor, string baseDatos, string usuario, string password, bool soloLectura)
    {
        var cadena = new SqlConnectionStringBuilder
        {
            DataSource = servidor,
            InitialCatalog = baseDatos,
            UserID = usuario,
            Password = password,
            TrustServerCertificate = true,
        };
        // ReadOnly intent is added only when soloLectura is true. All strings use SQL
        // authentication with the given user and password.
        if (soloLectura)
            cadena.ApplicationIntent = ApplicationIntent.ReadOnly;
        return cadena.ConnectionString;
    }
}
