using DescargaXML.Core.Datos;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Respaldos;

/// <summary>
/// Respalda la base de la app con <c>BACKUP DATABASE</c>; quien escribe la copia es el motor de
/// SQL Server. Una copia sin <c>COPY_ONLY</c> desplazaría la cadena de respaldos diferenciales
/// de los clientes que usan su propio respaldo SQL.
/// </summary>
public sealed class EjecutorRespaldoSql : IEjecutorRespaldoSql
{
    /// <remarks>
    /// El nombre de la base va entre corchetes con <c>QUOTENAME</c>.
    /// Va por <c>sp_executesql</c> porque el nombre es variable; <c>BACKUP</c> no lo recibe como
    /// parámetro y concatenado quedaría inyectable.
    /// </remarks>
    private const string Sentencia =
        "DECLARE @sql nvarchar(max) = N'BACKUP DATABASE ' + QUOTENAME(@base) "
        + "+ N' TO DISK = @ruta WITH COPY_ONLY, CHECKSUM, INIT'; "
        + "EXEC sp_executesql @sql, N'@ruta nvarchar(4000)', @ruta = @ruta;";

    private readonly AppDbContext _db;

    public EjecutorRespaldoSql(AppDbContext db)
    {
        _db = db;
    }

    public async Task RespaldarAsync(string rutaBak, CancellationToken ct)
    {
        // Uses the same connection string as the app, so the backup always targets the app's own
        // database.
        var cadena = _db.Database.GetConnectionString()
                     ?? throw new InvalidOperationException("La app no tiene cadena de conexión a la base.");

        // An empty InitialCatalog would connect to the login's default database, so it is rejected
        // instead of backing up the wrong one.
        var nombreBase = new SqlConnectionStringBuilder(cadena).InitialCatalog;
        if (string.IsNullOrWhiteSpace(nombreBase))
            throw new InvalidOperationException("La cadena de conexión no indica el nombre de la base.");

        await using var conexion = new SqlConnection(cadena);
        await conexion.OpenAsync(ct);

        // 0 deja el tiempo sin tope: el de defecto (30 s) podría cortar la copia a medio escribir.
        await using var comando = new SqlCommand(Sentencia, conexion) { CommandTimeout = 0 };
        // The name travels as a parameter and is bracketed by QUOTENAME inside the batch, never
        // concatenated in C#.
        comando.Parameters.AddWithValue("@base", nombreBase);
        // The path is resolved on the SQL Server machine. INIT overwrites any backup sets already
        // in that file.
        comando.Parameters.AddWithValue("@ruta", rutaBak);
        // CHECKSUM makes the backup fail when a page checksum does not match, rather than copying
        // the damaged page.
        await comando.ExecuteNonQueryAsync(ct);
    }
}

public sealed class OpcionesRespaldos
{
    public const string Seccion = "Respaldos";

    /// <summary>
    /// Carpeta en la máquina de la instancia de SQL Server, no de la app: el backup lo escribe el
    /// motor.
    /// </summary>
    public string Carpeta { get; set; } = @"C:\ProgramData\PelterioControlAgent\Respaldos";

    /// <summary>Respaldos que se conservan como máximo.</summary>
    public int Retener { get; set; } = 3;
}
