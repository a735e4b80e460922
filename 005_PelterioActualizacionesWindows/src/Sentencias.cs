namespace Pelterio.Actualizaciones.Windows;

/// <summary>Texto de respaldo y restauración. Aparte del agente SQL para que el escape de rutas y de
/// identificadores lo cubra un test que no necesita una instancia de SQL Server.</summary>
internal static class Sentencias
{
    /// <summary>Trabajos en ejecución de Hangfire: un Job en <c>Processing</c> sólo cuenta si algún
    /// servidor mandó un latido hace menos de cinco minutos. SYSUTCDATETIME() da la hora UTC sin
    /// desfase.</summary>
    public const string ContarJobsEnCurso =
        "SELECT COUNT(*) FROM [HangFire].[Job] j WHERE j.StateName = 'Processing' "
        + "AND EXISTS (SELECT 1 FROM [HangFire].[Server] s WHERE s.LastHeartbeat > DATEADD(minute, -5, SYSUTCDATETIME()));";

    public const string LeerSolicitud = "SELECT TOP 1 SolicitadaUtc FROM dbo.SolicitudActualizacion;";

    public const string LeerCredencial = "SELECT TOP 1 CredencialCifrada FROM dbo.LicenciaInstalacion;";

    /// <summary>
    /// size counts 8 KB pages, and type 0 keeps data files only, leaving the log out. 1280 pages
    /// gives 10,485,760 bytes. The cast to bigint before SUM keeps large files from overflowing
    /// int.
    /// </summary>
    public const string TamanoBaseBytes =
        "SELECT CAST(SUM(CAST(size AS bigint)) * 8 * 1024 AS bigint) AS TamanoBytes FROM sys.database_files WHERE type = 0;";

    public const string EsSysadmin = "SELECT IS_SRVROLEMEMBER('sysadmin') AS EsSysadmin;";

    /// <summary>
    /// Carpeta de respaldos predeterminada de la instancia. <c>InstanceDefaultBackupPath</c> la da
    /// resuelta (con su barra final) en SQL Server 2014+; si viniera vacía cae a la clave del
    /// registro.
    /// </summary>
    public const string RutaRespaldoPredeterminada =
        """
        SET NOCOUNT ON;
        DECLARE @ruta nvarchar(4000) = CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000));
        IF @ruta IS NULL OR @ruta = N''
            EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'BackupDirectory', @ruta OUTPUT;
        SELECT CAST(@ruta AS nvarchar(260)) AS RutaRespaldo;
        """;

    /// <summary>
    /// A ] in the name is doubled: a]b becomes [a]]b].
    /// </summary>
    public static string Corchetes(string identificador)
        => "[" + identificador.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// The N prefix keeps Unicode paths intact, and quotes are doubled: O'Brien becomes
    /// N'O''Brien'.
    /// </summary>
    public static string Literal(string texto) => "N'" + texto.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// The time is written to the second. Two backups with the same base and label in the same
    /// second get the same name, and INIT in Respaldo then overwrites the file.
    /// </summary>
    public static string NombreRespaldo(string nombreBase, string etiqueta, DateTime cuando)
        => $"{nombreBase}_{etiqueta}_{cuando:yyyyMMddHHmmss}.bak";

    /// <summary>
    /// COPY_ONLY leaves the instance's regular backup sequence untouched. CHECKSUM verifies pages
    /// while they are written.
    /// </summary>
    public static string Respaldo(string nombreBase, string ruta)
        => $"BACKUP DATABASE {Corchetes(nombreBase)} TO DISK = {Literal(ruta)} WITH COPY_ONLY, INIT, CHECKSUM;";

    /// <summary>
    /// ROLLBACK IMMEDIATE rolls back and disconnects other sessions so RESTORE can get exclusive
    /// use of the database.
    /// </summary>
    public static string PonerUnUsuario(string nombreBase)
        => $"ALTER DATABASE {Corchetes(nombreBase)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;";

    /// <summary>
    /// REPLACE lets the restore overwrite an existing database even when the backup came from a
    /// different one.
    /// </summary>
    public static string Restaurar(string nombreBase, string rutaBak)
        => $"RESTORE DATABASE {Corchetes(nombreBase)} FROM DISK = {Literal(rutaBak)} WITH REPLACE;";

    public static string PonerMultiUsuario(string nombreBase)
        => $"ALTER DATABASE {Corchetes(nombreBase)} SET MULTI_USER;";
}
