using System.Globalization;
using Pelterio.Actualizaciones.Cliente.Equipo;
using Pelterio.Actualizaciones.Cliente.Instalacion;
using Microsoft.Data.SqlClient;

namespace Pelterio.Actualizaciones.Windows;

/// <summary>
/// Agente SQL de la instalación: cuenta los trabajos en marcha, lee la solicitud de actualización y
/// la credencial, mide la base y la respalda o restaura.
/// </summary>
public sealed class SqlAgenteServidor : ISqlAgente
{
    private readonly Func<string?> _llaveMaestra;
    private string _carpetaSitio;

    /// <param name="llaveMaestra">Cómo conseguir la llave maestra. En producción la variable
    /// <c>DESCARGAXML_MASTER_KEY</c> del equipo; los tests la inyectan para no tocar el registro de
    /// Windows.</param>
    public SqlAgenteServidor(string carpetaSitio, Func<string>? llaveMaestra = null)
    {
        _carpetaSitio = carpetaSitio;
        _llaveMaestra = llaveMaestra
            ?? (() => Environment.GetEnvironmentVariable("DESCARGAXML_MASTER_KEY", EnvironmentVariableTarget.Machine));
    }

    /// <summary>
    /// In seconds. It is used for every query except BACKUP and RESTORE.
    /// </summary>
    private const int TimeoutRapido = 30;

    public async Task<int> ContarJobsEnCursoAsync(CancellationToken ct)
    {
        var datos = Cargar().datos;
        // COUNT(*) always returns one non-null row, so the conversion always has a value.
        var valor = await EscalarAsync(Cadena(datos, datos.Base), Sentencias.ContarJobsEnCurso, TimeoutRapido, ct);
        return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
    }

    public async Task<string?> LeerCredencialAsync(CancellationToken ct)
    {
        var (datos, cifrado) = Cargar();
        var valor = await EscalarAsync(Cadena(datos, datos.Base), Sentencias.LeerCredencial, TimeoutRapido, ct);
        // The value is null when there is no row or the column is NULL. Otherwise it is decrypted
        // with the same key that decrypts the connection.
        return valor is string cifrada ? cifrado.Descifrar(cifrada) : null;
    }

    public async Task<DateTimeOffset?> LeerSolicitudAsync(CancellationToken ct)
    {
        var datos = Cargar().datos;
        try
        {
            var valor = await EscalarAsync(Cadena(datos, datos.Base), Sentencias.LeerSolicitud, TimeoutRapido, ct);
            // The column comes back with Unspecified kind, which DateTimeOffset would treat as
            // local time. Marking it UTC gives offset zero.
            return valor is DateTime cuando ? new DateTimeOffset(DateTime.SpecifyKind(cuando, DateTimeKind.Utc)) : null;
        }
        catch (SqlException ex) when (ex.Number == ErrorTablaAusente)
        {
            // SolicitudActualizacion la crea el servicio al arrancar: en una instalación recién
            // hecha todavía no existe. Que no haya solicitudes, no que la instalación esté rota.
            return null;
        }
    }

    public async Task<string> RespaldarAsync(string etiqueta, CancellationToken ct)
    {
        var datos = Cargar().datos;
        // BACKUP, RESTORE and the user-mode changes run from master, because a session connected
        // to the database itself would block the restore.
        var maestra = Cadena(datos, "master");
        var carpeta = await CarpetaRespaldoPredeterminadaAsync(ct)
            ?? throw new InvalidOperationException("La instancia no tiene carpeta de respaldos predeterminada.");
        // The folder is the SQL Server instance's own, so the path is the one the server sees. The
        // timestamp uses this machine's local time.
        var ruta = System.IO.Path.Combine(carpeta, Sentencias.NombreRespaldo(datos.Base, etiqueta, DateTime.Now));
        await EjecutarAsync(maestra, Sentencias.Respaldo(datos.Base, ruta), sinLimite: true, ct);
        return ruta;
    }

    public async Task RestaurarAsync(string rutaBak, CancellationToken ct)
    {
        var datos = Cargar().datos;
        var maestra = Cadena(datos, "master");
        // This uses the 30 s limit, because ROLLBACK IMMEDIATE does not wait for other sessions.
        await EjecutarAsync(maestra, Sentencias.PonerUnUsuario(datos.Base), sinLimite: false, ct);
        try
        {
            await EjecutarAsync(maestra, Sentencias.Restaurar(datos.Base, rutaBak), sinLimite: true, ct);
        }
        finally
        {
            // Que la base no quede clavada en SINGLE_USER aunque el restore falle.
            await EjecutarAsync(maestra, Sentencias.PonerMultiUsuario(datos.Base), sinLimite: false, CancellationToken.None);
        }
    }

    public async Task<long> TamanoBaseBytesAsync(CancellationToken ct)
    {
        var datos = Cargar().datos;
        var valor = await EscalarAsync(Cadena(datos, datos.Base), Sentencias.TamanoBaseBytes, TimeoutRapido, ct);
        // SUM over no rows gives NULL, which is reported as 0.
        return valor is null or DBNull ? 0 : Convert.ToInt64(valor, CultureInfo.InvariantCulture);
    }

    public async Task<bool> EsSysadminAsync(CancellationToken ct)
    {
        var datos = Cargar().datos;
        var valor = await EscalarAsync(Cadena(datos, "master"), Sentencias.EsSysadmin, TimeoutRapido, ct);
        // IS_SRVROLEMEMBER can return 1, 0 or NULL. Only 1 counts as sysadmin.
        return valor is not null && Convert.ToInt32(valor, CultureInfo.InvariantCulture) == 1;
    }

    public async Task<string?> CarpetaRespaldoPredeterminadaAsync(CancellationToken ct)
    {
        var datos = Cargar().datos;
        var valor = await EscalarAsync(Cadena(datos, "master"), Sentencias.RutaRespaldoPredeterminada, TimeoutRapido, ct);
        // An empty path and no path both come back as null, which RespaldarAsync turns into an
        // exception.
        return valor is string ruta && ruta.Length > 0 ? ruta : null;
    }

    internal (DatosSqlAgente datos, CifradoAgente cifrado) Cargar()
    {
        // instalacion.json and the key are read again on every call, so changes to them apply
        // without building a new agent.
        var configuracion = ConfiguracionAgente.Leer(System.IO.Path.Combine(_carpetaSitio, "instalacion.json"));
        var llave = _llaveMaestra();
        if (string.IsNullOrWhiteSpace(llave))
        {
            throw new InvalidOperationException(
                "Falta la variable de máquina DESCARGAXML_MASTER_KEY; no puedo descifrar la conexión SQL.");
        }
        var cifrado = new CifradoAgente(llave);
        return (configuracion.ObtenerSql(cifrado), cifrado);
    }

    internal static string Cadena(DatosSqlAgente datos, string nombreBase)
        => new SqlConnectionStringBuilder
        {
            DataSource = datos.Servidor,
            InitialCatalog = nombreBase,
            UserID = datos.Usuario,
            Password = datos.Password,
            // La instancia la puso la instalación con su certificado autofirmado: sin esto, cifrar
            // simplemente falla contra instancias sin CA.
            TrustServerCertificate = true,
        }.ConnectionString;

    // 208: Invalid object name — la tabla o la vista no existe.
    private const int ErrorTablaAusente = 208;

    private static async Task<object?> EscalarAsync(string cadena, string sql, int timeoutSegundos, CancellationToken ct)
    {
        await using var conexion = new SqlConnection(cadena);
        await conexion.OpenAsync(ct);
        await using var comando = new SqlCommand(sql, conexion) { CommandTimeout = timeoutSegundos };
        var valor = await comando.ExecuteScalarAsync(ct);
        // DBNull becomes null here, so callers only need to test for null.
        return valor is DBNull ? null : valor;
    }

    private static async Task EjecutarAsync(string cadena, string sql, bool sinLimite, CancellationToken ct)
    {
        await using var conexion = new SqlConnection(cadena);
        await conexion.OpenAsync(ct);
        // BACKUP y RESTORE de una base grande superan los 30 s de cualquier otra orden: por eso van
        // con timeout 0 (sin límite).
        await using var comando = new SqlCommand(sql, conexion) { CommandTimeout = sinLimite ? 0 : TimeoutRapido };
        await comando.ExecuteNonQueryAsync(ct);
    }
}
