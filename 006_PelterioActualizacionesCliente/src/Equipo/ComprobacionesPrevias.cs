namespace Pelterio.Actualizaciones.Cliente.Equipo;

/// <summary>Por qué no se aplicó una versión firmada y verificada: el código queda en el estado del equipo.</summary>
public sealed record MotivoPospuesto(string Codigo, string Detalle);

/// <summary>
/// Las comprobaciones que se resuelven contra SQL Server y el disco antes de aplicar
/// cualquier versión: permisos sysadmin, carpeta de respaldos y espacio libre.
/// </summary>
public sealed class ComprobacionesPrevias
{
    private readonly ISqlAgente _sql;
    private readonly IEspacioDisco _disco;

    public ComprobacionesPrevias(ISqlAgente sql, IEspacioDisco disco)
    {
        _sql = sql;
        _disco = disco;
    }

    /// <summary>Null si las comprobaciones pasan; el motivo con código de reporte si no.</summary>
    public async Task<MotivoPospuesto?> EvaluarAsync(string raizDatos, long bytesArchivos, CancellationToken ct)
    {
        // Checks run in this order and return at the first failure, so only one reason is
        // reported.
        if (!await _sql.EsSysadminAsync(ct))
            return new MotivoPospuesto(CodigosReporte.SqlSinPermisos, "El login de instalacion.json no es sysadmin.");

        var carpeta = await _sql.CarpetaRespaldoPredeterminadaAsync(ct);
        if (carpeta is null)
            return new MotivoPospuesto(CodigosReporte.SqlSinCarpetaRespaldo,
                "Sin carpeta de respaldos: InstanceDefaultBackupPath y BackupDirectory del registro están vacíos.");

        var libreDatos = _disco.BytesLibres(raizDatos);
        // Free space must be twice the version's file size. For example, 500,000,000 bytes of
        // files need 1,000,000,000 free on the data volume.
        if (libreDatos < 2 * bytesArchivos)
            return new MotivoPospuesto(CodigosReporte.EspacioInsuficiente,
                $"Volumen de datos {raizDatos}: libres {libreDatos} bytes, se necesitan {2 * bytesArchivos}.");

        // The backup volume is only measured when the folder is a local existing path. For network
        // or missing folders the database size is not even queried.
        if (EsLocal(carpeta))
        {
            var tamanoBase = await _sql.TamanoBaseBytesAsync(ct);
            var libreRespaldos = _disco.BytesLibres(carpeta);
            // The free space is compared against the whole database size.
            if (libreRespaldos < tamanoBase)
                return new MotivoPospuesto(CodigosReporte.EspacioInsuficiente,
                    $"Volumen de respaldo {carpeta}: libres {libreRespaldos} bytes, se necesitan {tamanoBase}.");
        }

        return null;
    }

    /// <summary>Ruta existente de un disco del propio equipo; no sirve para una ruta de red (\\servidor\carpeta) ni una ruta relativa.</summary>
    internal static bool EsLocal(string carpeta) =>
        Path.IsPathFullyQualified(carpeta) && !carpeta.StartsWith(@"\\", StringComparison.Ordinal) && Directory.Exists(carpeta);
}
