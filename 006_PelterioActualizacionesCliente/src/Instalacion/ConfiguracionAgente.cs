/*
 * Loads the installer's JSON settings file into an immutable record and rejects incomplete data.
 * Leer reads the file text and hands it to Analizar. Analizar deserializes it into the mutable
 * nullable classes at the end, checks every required string and the port, then copies the values
 * into the record. JSON errors, a null document and missing fields all surface as
 * InvalidDataException, with the file name and origen in the message. The SQL password stays
 * encrypted in the record until ObtenerSql decrypts it with the CifradoAgente it is given.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelterio.Actualizaciones.Cliente.Instalacion;

/// <summary>instalacion.json: lo que dejó el instalador.</summary>
public sealed record ConfiguracionAgente(
    string? Version,
    DateTimeOffset? InstaladoEl,
    DateTimeOffset? ActualizadoEl,
    string Sitio,
    string AppPool,
    int Puerto,
    ConfiguracionSqlAgente Sql,
    DalrirenAgente? Dalriren,
    bool? ProcesarJobs)
{
    public const string NombreArchivo = "instalacion.json";

    public static ConfiguracionAgente Leer(string ruta) => Analizar(File.ReadAllText(ruta), ruta);

    /// <exception cref="InvalidDataException">JSON inválido o con campos obligatorios ausentes.</exception>
    public static ConfiguracionAgente Analizar(string json, string origen = NombreArchivo)
    {
        ArchivoInstalacion? archivo;
        try
        {
            archivo = JsonSerializer.Deserialize<ArchivoInstalacion>(json, Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{NombreArchivo} ({origen}) no es un JSON válido: {ex.Message}", ex);
        }

        // A document that is just the literal null deserializes to null without throwing, so it is
        // reported here as empty.
        if (archivo is null)
            throw new InvalidDataException($"{NombreArchivo} ({origen}) está vacío.");

        Exigir(archivo.Sitio, nameof(archivo.Sitio), origen);
        Exigir(archivo.AppPool, nameof(archivo.AppPool), origen);
        // The null-conditional means an absent Sql object is reported as a missing Sql.Servidor
        // field.
        Exigir(archivo.Sql?.Servidor, "Sql.Servidor", origen);
        Exigir(archivo.Sql?.Base, "Sql.Base", origen);
        Exigir(archivo.Sql?.Usuario, "Sql.Usuario", origen);
        Exigir(archivo.Sql?.PasswordCifrado, "Sql.PasswordCifrado", origen);
        if (archivo.Puerto is not { } puerto)
            throw new InvalidDataException($"{NombreArchivo} ({origen}): falta el campo {nameof(archivo.Puerto)}.");
        // The range check rejects values such as 0 or 70000, while 8080 passes.
        if (puerto is < 1 or > 65535)
            throw new InvalidDataException($"{NombreArchivo} ({origen}): Puerto inválido ({puerto}); debe estar entre 1 y 65535.");

        // Sql cannot be null here, because the Exigir calls above would already have thrown.
        var sql = archivo.Sql!;
        return new ConfiguracionAgente(
            archivo.Version,
            archivo.InstaladoEl,
            archivo.ActualizadoEl,
            archivo.Sitio!,
            archivo.AppPool!,
            puerto,
            new ConfiguracionSqlAgente(sql.Servidor!, sql.Base!, sql.Usuario!, sql.PasswordCifrado!),
            archivo.Dalriren is null ? null : new DalrirenAgente(archivo.Dalriren.BaseUrl),
            archivo.ProcesarJobs);
    }

    /// <summary>Descifra la contraseña SQL con el cifrado dado y arma el contrato listo para el motor.</summary>
    public DatosSqlAgente ObtenerSql(CifradoAgente cifrado) =>
        new(Sql.Servidor, Sql.Base, Sql.Usuario, cifrado.Descifrar(Sql.PasswordCifrado));

    /// <summary>
    /// Case-insensitive matching lets keys such as "sitio" or "SITIO" bind to Sitio.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static void Exigir(string? valor, string campo, string origen)
    {
        // A value made only of whitespace counts as missing, the same as null or empty.
        if (string.IsNullOrWhiteSpace(valor))
            throw new InvalidDataException($"{NombreArchivo} ({origen}): falta el campo {campo}.");
    }

    /// <summary>
    /// Every property is nullable, so absent keys deserialize as null and are reported by Exigir
    /// rather than failing inside the serializer.
    /// </summary>
    internal sealed class ArchivoInstalacion
    {
        public string? Version { get; set; }
        public DateTimeOffset? InstaladoEl { get; set; }
        public DateTimeOffset? ActualizadoEl { get; set; }
        public string? Sitio { get; set; }
        public string? AppPool { get; set; }
        public int? Puerto { get; set; }
        public SqlArchivo? Sql { get; set; }
        public DalrirenArchivo? Dalriren { get; set; }
        public bool? ProcesarJobs { get; set; }
    }

    internal sealed class SqlArchivo
    {
        public string? Servidor { get; set; }
        public string? Base { get; set; }
        public string? Usuario { get; set; }
        public string? PasswordCifrado { get; set; }
    }

    internal sealed class DalrirenArchivo
    {
        /// <summary>
        /// BaseUrl is not checked by Exigir, so a null value is passed on to DalrirenAgente.
        /// </summary>
        public string? BaseUrl { get; set; }
    }
}
