using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Security;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Implementación de <see cref="ISqlAdmin"/> para el instalador. Las consultas a la instancia y los
/// respaldos usan ADO.NET corto. Las migraciones y los usuarios van por el contexto de EF Core de la
/// aplicación.
/// </summary>
/// <seealso cref="ISqlAdmin"/>
public sealed class SqlAdminXmlAgent : ISqlAdmin
{
    /// <summary>Columna llave de todas las tablas de secretos conocidas (<c>Id</c>).</summary>
    private const string ClaveTabla = "Id";

    /// <summary>Consulta de la carpeta de respaldos con respaldo de registro.</summary>
    /// <remarks>
    /// Si <c>InstanceDefaultBackupPath</c> llega vacía, se lee el valor clásico de registro.
    /// </remarks>
    public const string ConsultaCarpetaRespaldos =
        "SET NOCOUNT ON;\r\n" +
        "DECLARE @ruta nvarchar(4000) = CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000));\r\n" +
        "IF @ruta IS NULL OR @ruta = N''\r\n" +
        "    EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', " +
        "N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory', @ruta OUTPUT;\r\n" +
        "SELECT @ruta;";

    /// <summary>Columna cifrada de la tabla; protege el nombre de la tabla contra inyección.</summary>
    /// <exception cref="ArgumentException">La tabla no tiene secretos cifrados conocidos.</exception>
    private static ColumnaCifrada ColumnaDeTabla(string tabla)
    {
        foreach (var c in VerificadorLlave.Columnas)
        {
            // Matching is ordinal and case-sensitive. Only table names listed in
            // VerificadorLlave.Columnas ever reach SQL text.
            if (string.Equals(c.Tabla, tabla, StringComparison.Ordinal)) return c;
        }
        throw new ArgumentException($"La tabla '{tabla}' no tiene secretos cifrados conocidos.", nameof(tabla));
    }

    /// <summary>
    /// A closing bracket is doubled so it cannot end the quoted name. For example, a]b becomes
    /// [a]]b].
    /// </summary>
    private static string Corchetes(string nombre) => "[" + nombre.Replace("]", "]]") + "]";

    /// <summary>SQL de lectura (llave + columna cifrada) de una tabla conocida. Expuesto para pruebas.</summary>
    /// <exception cref="ArgumentException">La tabla no tiene secretos cifrados conocidos.</exception>
    public static string ConsultaLeer(string tabla)
    {
        var c = ColumnaDeTabla(tabla);
        var col = Corchetes(c.Columna);
        return
            $"SELECT CAST({Corchetes(ClaveTabla)} AS nvarchar(50)), {col} FROM dbo.{Corchetes(c.Tabla)} " +
            $"WHERE {col} IS NOT NULL AND {col} <> N'';";
    }

    /// <summary>SQL del UPDATE de la columna cifrada por llave. Expuesto para pruebas.</summary>
    /// <exception cref="ArgumentException">La tabla no tiene secretos cifrados conocidos.</exception>
    public static string ConsultaActualizar(string tabla)
    {
        var c = ColumnaDeTabla(tabla);
        return $"UPDATE dbo.{Corchetes(c.Tabla)} SET {Corchetes(c.Columna)} = @v WHERE {Corchetes(ClaveTabla)} = @id;";
    }

    /// <inheritdoc />
    /// <remarks>
    /// Se lee con ADO.NET corto sobre las tablas de secretos conocidas y su columna cifrada, con la
    /// llave <c>Id</c> a cadena. Una base inexistente da una lista vacía. Una tabla o columna
    /// inexistente se salta: es estado previo válido, como en <see cref="VerificadorLlave"/>.
    /// </remarks>
    public async Task<IReadOnlyList<SecretoBase>> LeerSecretosAsync(string cadenaAppDb)
    {
        var secretos = new List<SecretoBase>();
        await using var conexion = new SqlConnection(cadenaAppDb);
        try
        {
            // SQL Server error 4060 means the login cannot open the database named in the string.
            // Only that case is read as "no database yet". Any other failure propagates.
            await conexion.OpenAsync();
        }
        catch (SqlException ex) when (ex.Number == 4060)
        {
            // BD de la cadena inexistente: estado previo válido.
            return secretos;
        }
        foreach (var columna in VerificadorLlave.Columnas)
        {
            // Rows are gathered per table and added only after the whole table reads without
            // error. A table that fails with 207 or 208 therefore contributes nothing and leaves
            // no partial rows.
            var deTabla = new List<SecretoBase>();
            try
            {
                await using var comando = new SqlCommand(ConsultaLeer(columna.Tabla), conexion);
                await using var lector = await comando.ExecuteReaderAsync();
                while (await lector.ReadAsync())
                {
                    // GetString(0) works because ConsultaLeer casts the Id column to nvarchar. The
                    // filter there also keeps NULL and empty secrets out.
                    deTabla.Add(new SecretoBase(columna.Tabla, lector.GetString(0), lector.GetString(1)));
                }
            }
            catch (SqlException ex) when (ex.Number == 207 || ex.Number == 208)
            {
                // Tabla o columna inexistente: estado previo válido.
                continue;
            }
            secretos.AddRange(deTabla);
        }
        return secretos;
    }

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">
    /// Un renglón no se encontró: se revierte la transacción y no se escribe nada.
    /// </exception>
    public async Task ReescribirSecretosAsync(string cadenaAppDb, IReadOnlyList<SecretoBase> cambios)
    {
        // ToList runs every ConsultaActualizar and int.Parse before any connection opens. An
        // unknown table or a bad Id throws here, with nothing written.
        ArgumentNullException.ThrowIfNull(cambios);
        // UPDATE compilado y llave ya convertida antes de abrir la transacción.
        var planes = cambios.Select(cambio => (
            Sql: ConsultaActualizar(cambio.Tabla),
            Tabla: cambio.Tabla,
            Id: int.Parse(cambio.Id, NumberStyles.None, CultureInfo.InvariantCulture),
            Valor: cambio.Valor)).ToList();
        // An empty change list returns without touching the server.
        if (planes.Count == 0) return;

        await using var conexion = new SqlConnection(cadenaAppDb);
        await conexion.OpenAsync();
        await using var transaccion = (SqlTransaction)await conexion.BeginTransactionAsync();
        try
        {
            foreach (var plan in planes)
            {
                await using var comando = new SqlCommand(plan.Sql, conexion, transaccion);
                comando.Parameters.Add(new SqlParameter("@v", SqlDbType.NVarChar, -1) { Value = plan.Valor });
                comando.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = plan.Id });
                // Exactly one row must change per key. Zero means the row is gone. The throw
                // happens inside the try, so the rollback below undoes the rows already updated.
                if (await comando.ExecuteNonQueryAsync() != 1)
                {
                    throw new InvalidOperationException(
                        $"No encontré el renglón {plan.Id} de {plan.Tabla}; no cambié nada.");
                }
            }
            await transaccion.CommitAsync();
        }
        catch
        {
            // The original exception is rethrown after the rollback, so the caller sees the real
            // cause.
            await transaccion.RollbackAsync();
            throw;
        }
    }

    /// <inheritdoc />
    // El servicio de SQL Server queda en el adaptador propio, con consultas ADO.NET cortas.
    public async Task<string?> CuentaServicioSqlAsync(string cadenaMaster)
        => await EscalarAsync(cadenaMaster,
            "SELECT TOP 1 service_account FROM sys.dm_server_services WHERE servicename LIKE N'SQL Server (%'") as string;

    /// <inheritdoc />
    public async Task<bool> SqlEsLocalAsync(string cadenaMaster)
    {
        var nombre = await EscalarAsync(cadenaMaster,
            "SELECT CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(256))") as string;
        // An empty or NULL name never counts as local. Case is ignored, so SRV01 matches srv01.
        return !string.IsNullOrEmpty(nombre)
            && string.Equals(nombre, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public async Task<string?> ProbarAsync(string cadenaMaster)
    {
        try
        {
            await using var probadorConexion = new SqlConnection(cadenaMaster);
            await probadorConexion.OpenAsync();
            // A null result means the connection opened. Only SqlException becomes a message;
            // other exceptions, such as a malformed connection string, propagate.
            return null;
        }
        catch (SqlException ex)
        {
            return ex.Message;
        }
    }

    /// <inheritdoc />
    public async Task<bool> EsSysadminAsync(string cadenaMaster)
    {
        var resultado = await EscalarAsync(cadenaMaster, "SELECT ISNULL(IS_SRVROLEMEMBER('sysadmin'), 0)");
        // ISNULL maps the NULL that IS_SRVROLEMEMBER can return to 0, so only an explicit 1 counts
        // as sysadmin.
        return Convert.ToInt32(resultado) == 1;
    }

    /// <inheritdoc />
    public async Task<EstadoBase> EstadoBaseAsync(string cadenaMaster, string nombreBase)
    {
        var id = await EscalarAsync(cadenaMaster, "SELECT DB_ID(@n)", ("@n", nombreBase));
        // DB_ID gives NULL for an unknown name. EscalarAsync turns that into DBNull, and a null is
        // checked too.
        if (id is null or DBNull) return EstadoBase.NoExiste;
        // sys.tables lists only the tables of the current database, so the count runs on a
        // connection to the target database.
        var cadenaBase = new SqlConnectionStringBuilder(cadenaMaster) { InitialCatalog = nombreBase }.ConnectionString;
        var tablas = Convert.ToInt32(await EscalarAsync(cadenaBase, "SELECT COUNT(*) FROM sys.tables"));
        if (tablas == 0) return EstadoBase.Vacia;
        // Both the EF migrations history and Usuarios must exist to count as this application's
        // database. Either one alone gives Ajena.
        var conApp = Convert.ToInt32(await EscalarAsync(cadenaBase,
            "SELECT CASE WHEN OBJECT_ID('dbo.__EFMigrationsHistory') IS NOT NULL "
            + "AND OBJECT_ID('dbo.Usuarios') IS NOT NULL THEN 1 ELSE 0 END")) == 1;
        return conApp ? EstadoBase.DeXmlAgent : EstadoBase.Ajena;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Respaldo completo con <c>CHECKSUM</c> y <c>COPY_ONLY</c> en la carpeta de respaldos de la
    /// instancia. <c>WITH COPY_ONLY</c> evita alterar la cadena de respaldos.
    /// </remarks>
    public async Task<string> RespaldarAsync(string cadenaMaster, string nombreBase, string etiqueta)
    {
        // Destino elegido de forma explícita, así el resultado no depende de los defaults de la
        // instancia y queda identificado para el usuario.
        var carpeta = await EscalarAsync(cadenaMaster, ConsultaCarpetaRespaldos) as string;
        // The query yields NULL when neither the server property nor the registry value is set.
        // The "as string" cast then makes carpeta null.
        if (string.IsNullOrWhiteSpace(carpeta))
            throw new InvalidOperationException(
                "La instancia de SQL Server no tiene carpeta de respaldos predeterminada. Configúrala en " +
                "SQL Server (Propiedades del servidor > Configuración de base de datos > Copia de seguridad) " +
                "y vuelve a intentar.");

        // The name carries local time to the second, e.g. 14 digits after the label. INIT
        // overwrites the file, so two backups with the same label in the same second keep only the
        // last.
        var ruta = Path.Combine(carpeta, NombreRespaldo(nombreBase, etiqueta, DateTime.Now));

        await using var conexion = new SqlConnection(cadenaMaster);
        await conexion.OpenAsync();
        await using var comando = new SqlCommand(
            // QUOTENAME protege el nombre de la base contra inyección.
            "DECLARE @sql nvarchar(max) = N'BACKUP DATABASE ' + QUOTENAME(@base) + N' TO DISK = @ruta " +
            "WITH COPY_ONLY, CHECKSUM, INIT'; " +
            "EXEC sp_executesql @sql, N'@ruta nvarchar(4000)', @ruta = @ruta;", conexion)
        { CommandTimeout = 0 };
        comando.Parameters.AddWithValue("@base", nombreBase);
        comando.Parameters.AddWithValue("@ruta", ruta);
        await comando.ExecuteNonQueryAsync();
        return ruta;
    }

    /// <summary>Formato del nombre del respaldo: <c>Base_etiqueta_yyyyMMddHHmmss.bak</c>. Expuesto para pruebas.</summary>
    public static string NombreRespaldo(string nombreBase, string etiqueta, DateTime cuando)
        => $"{nombreBase}_{etiqueta}_{cuando:yyyyMMddHHmmss}.bak";

    /// <inheritdoc />
    /// <remarks>
    /// El timeout de diez minutos cubre la creación inicial; después se deja la base con
    /// <c>AUTO_CLOSE OFF</c>.
    /// </remarks>
    public async Task MigrarAsync(string cadenaAppDb)
    {
        await using var db = Contexto(cadenaAppDb);
        db.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));
        await db.Database.MigrateAsync();
        // This runs after MigrateAsync, so the database exists. CURRENT refers to the catalog of
        // cadenaAppDb.
        await db.Database.ExecuteSqlRawAsync("ALTER DATABASE CURRENT SET AUTO_CLOSE OFF");
    }

    /// <inheritdoc />
    public async Task<string?> UsuarioProtegidoAsync(string cadenaAppDb)
    {
        await using var db = Contexto(cadenaAppDb);
        return await new ServicioUsuarios(db).NombreProtegidoAsync(CancellationToken.None);
    }

    /// <inheritdoc />
    public async Task<bool> SembrarUsuarioInicialAsync(string cadenaAppDb, string usuario, string password)
    {
        await using var db = Contexto(cadenaAppDb);
        // Seeding happens only on a completely empty Usuarios table. Otherwise the method returns
        // false and changes nothing.
        if (await db.Usuarios.AnyAsync()) return false;
        await SeedUsuarios.EjecutarAsync(db, usuario, password, CancellationToken.None);
        return true;
    }

    /// <inheritdoc />
    /// <remarks>
    /// DROP puntual con ADO.NET sobre la cadena del maestro, sin el contexto de la aplicación.
    /// La base pasa a modo usuario único para que el DROP proceda aun con conexiones abiertas; el
    /// nombre se pasa por QUOTENAME, no se concatena crudo.
    /// </remarks>
    public async Task EliminarBaseAsync(string cadenaMaster, string nombreBase)
    {
        await using var conexion = new SqlConnection(cadenaMaster);
        await conexion.OpenAsync();
        await using var comando = new SqlCommand(
            "IF DB_ID(@base) IS NOT NULL BEGIN DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + "
            + "QUOTENAME(@base) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE ' + "
            + "QUOTENAME(@base) + N';'; EXEC sp_executesql @sql; END", conexion)
        { CommandTimeout = 0 };
        comando.Parameters.AddWithValue("@base", nombreBase);
        await comando.ExecuteNonQueryAsync();
    }

    /// <inheritdoc />
    public async Task<string?> RestablecerPasswordProtegidoAsync(string cadenaAppDb, string password)
    {
        await using var db = Contexto(cadenaAppDb);
        var resultado = await new ServicioUsuarios(db).RestablecerPasswordProtegidoAsync(password, password, CancellationToken.None);
        // Success maps to null. Any failure returns the service's error text.
        return resultado.Exito ? null : resultado.Error;
    }

    private static AppDbContext Contexto(string cadena)
    {
        var builder = new DbContextOptionsBuilder<AppDbContext>();
        return new AppDbContext(ConfiguracionSqlServer.UsarSqlServerApp(builder, cadena).Options);
    }

    /// <summary>
    /// Ejecuta <c>ExecuteScalar</c> con la cadena y los parámetros dados; sin renglones devuelve
    /// <see cref="DBNull.Value"/>.
    /// </summary>
    private static async Task<object> EscalarAsync(
        string cadena, string sql, params (string Nombre, object Valor)[] parametros)
    {
        await using var conexion = new SqlConnection(cadena);
        await conexion.OpenAsync();
        await using var comando = new SqlCommand(sql, conexion);
        foreach (var (nombre, valor) in parametros) comando.Parameters.AddWithValue(nombre, valor);
        var resultado = await comando.ExecuteScalarAsync();
        // ExecuteScalar gives null when no row comes back. Both null and NULL reach callers as
        // DBNull.
        return resultado ?? DBNull.Value;
    }
}
