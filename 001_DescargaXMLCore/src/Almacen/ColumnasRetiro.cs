using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Acceso puro a base de las columnas PDF declaradas en <see cref="SqlRetiroColumnas"/>.
/// Es el único sitio que menciona nombres
/// de tabla y columna como string: el resto del programa direcciona la
/// columna por la terna de constantes del catálogo, de modo que renombrarla
/// equivale a editar una sola línea. Todo es SQL nativo sobre el propio
/// contexto, con la misma forma en SQL Server y en SQLite.
/// </summary>
public static class ColumnasRetiro
{
    private const string ProveedorSqlite = "Microsoft.EntityFrameworkCore.Sqlite";

    /// <summary>Nombre con el que el panel identifica la columna en cliente.</summary>
    public static string Clave(SqlRetiroColumnas.ColumnaRetirable c)
    {
        // A table with more than one listed column yields "Tabla.Columna" so the keys stay
        // distinct; a table with a single column yields just "Tabla". For example, two columns of
        // T give "T.Pdf" and "T.PdfActo".
        var dentroDelMismoCuadro = SqlRetiroColumnas.Columnas.Count(x => x.Tabla == c.Tabla) > 1;
        return dentroDelMismoCuadro ? $"{c.Tabla}.{c.Columna}" : c.Tabla;
    }

    /// <summary>
    /// FK de <c>ArchivosAlmacen</c> de la misma fila, o <c>null</c> cuando
    /// la pareja no guarda el documento en el almacén.
    /// </summary>
    public static string ColumnaFk(SqlRetiroColumnas.ColumnaRetirable c)
        => (c.Tabla, c.Columna) switch
        {
            ("OpinionesCumplimiento", "Pdf") => "ArchivoId",
            ("ConstanciasFiscales", "Pdf") => "ArchivoId",
            ("DocumentosDeclaracion", "Pdf") => "ArchivoId",
            ("AcusesContabilidad", "Pdf") => "ArchivoId",
            ("NotificacionesBuzon", "PdfAviso") => "ArchivoAvisoId",
            ("NotificacionesBuzon", "PdfActo") => "ArchivoActoId",
            ("NotificacionesBuzon", "PdfAcuse") => "ArchivoAcuseId",
            ("VisorNominaAnual", "PdfDetalleMensual") => "ArchivoDetalleMensualId",
            _ => null
        };

    /// <summary>¿Sigue existiendo la columna? Tras borrarla devuelve <c>false</c>.</summary>
    public static async Task<bool> ExisteAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        CancellationToken ct)
    {
        // Table and column names are spliced into raw SQL, so they come from the catalog entry
        // returned here, not from the argument.
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        string sql;
        if (db.Database.ProviderName == "Microsoft.EntityFrameworkCore.SqlServer")
        {
            // COL_LENGTH is NULL when the table or the column is missing. The alias must be Value,
            // the column name EF Core reads for a scalar SqlQueryRaw.
            sql = $"SELECT CASE WHEN COL_LENGTH(N'[dbo].[{x.Tabla}]', N'{x.Columna}') IS NULL THEN 0 ELSE 1 END AS [Value]";
        }
        else if (db.Database.ProviderName == ProveedorSqlite)
        {
            sql = $"SELECT COUNT(*) AS [Value] FROM pragma_table_info('{x.Tabla}') WHERE name = '{x.Columna}'";
        }
        else
        {
            // Any other provider reads as "column absent", so EliminarSiVaciaAsync reports it as
            // already removed.
            return false;
        }
        var r = await db.Database.SqlQueryRaw<int>(sql).ToListAsync(ct);
        // An empty result counts as absent.
        return r.Count > 0 && r[0] > 0;
    }

    /// <summary>
    /// For text columns an empty string counts as no value; for other columns only NULL does.
    /// </summary>
    private static string ConValor(SqlRetiroColumnas.ColumnaRetirable c)
        => c.EsTexto ? $"[{c.Columna}] IS NOT NULL AND [{c.Columna}] <> ''" : $"[{c.Columna}] IS NOT NULL";

    /// <summary>Ids de la tabla con la columna poblada (el SELECT queda componible sin ejecutar).</summary>
    public static IQueryable<int> IdsConValor(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        // Left unexecuted so callers can add Where or Count; EF wraps the raw SELECT as a
        // subquery.
        return db.Database.SqlQueryRaw<int>($"SELECT [Id] AS [Value] FROM [{x.Tabla}] WHERE {ConValor(x)}");
    }

    /// <summary>Filas con la columna poblada.</summary>
    public static Task<int> ContarConValorAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        CancellationToken ct)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        return db.Database.SqlQueryRaw<int>($"SELECT [Id] AS [Value] FROM [{x.Tabla}] WHERE {ConValor(x)}")
                 .CountAsync(ct);
    }

    /// <summary>Filas con la columna poblada pero sin FK al almacén.</summary>
    public static Task<int> ContarSinArchivoAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        CancellationToken ct)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        var fk = ColumnaFk(x);
        // A column with no store FK reports 0 instead of failing.
        if (fk is null) return Task.FromResult(0);
        return db.Database.SqlQueryRaw<int>($"SELECT [Id] AS [Value] FROM [{x.Tabla}] WHERE {ConValor(x)} AND [{fk}] IS NULL")
                 .CountAsync(ct);
    }

    public static async Task<byte[]?> LeerBytesAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        int id, CancellationToken ct)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        // The doubled braces leave a {0} placeholder, so the id goes as a parameter. A missing row
        // and a NULL value both return null.
        var r = await db.Database.SqlQueryRaw<byte[]?>($"SELECT [{x.Columna}] AS [Value] FROM [{x.Tabla}] WHERE [Id] = {{0}}", id).ToListAsync(ct);
        return r.Count == 0 ? null : r[0];
    }

    public static async Task<string?> LeerTextoAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        int id, CancellationToken ct)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        var r = await db.Database.SqlQueryRaw<string?>($"SELECT [{x.Columna}] AS [Value] FROM [{x.Tabla}] WHERE [Id] = {{0}}", id).ToListAsync(ct);
        return r.Count == 0 ? null : r[0];
    }

    public static async Task<int?> LeerFkAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        int id, CancellationToken ct)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        // Only columns with an FK pair may be read this way; the others throw.
        var fk = ColumnaFk(x) ?? throw new ArgumentException("La columna no tiene FK al almacén.");
        var r = await db.Database.SqlQueryRaw<int?>($"SELECT [{fk}] AS [Value] FROM [{x.Tabla}] WHERE [Id] = {{0}}", id).ToListAsync(ct);
        return r.Count == 0 ? null : r[0];
    }

    /// <summary>
    /// Borra la columna solo si ya no queda ningún valor en ella. Devuelve
    /// <c>false</c> si había contenido. En SQL Server lo resuelve la sentencia
    /// de <see cref="SqlRetiroColumnas.EliminarSiVacia"/>; en SQLite la guarda
    /// es el conteo previo.
    /// </summary>
    public static async Task<bool> EliminarSiVaciaAsync(Datos.AppDbContext db, SqlRetiroColumnas.ColumnaRetirable c,
        CancellationToken ct)
    {
        var x = SqlRetiroColumnas.Obtener(c.Tabla, c.Columna);
        // A column that is already gone counts as success, so repeating the call is harmless.
        if (!await ExisteAsync(db, x, ct)) return true;
        if (db.Database.ProviderName == "Microsoft.EntityFrameworkCore.SqlServer")
        {
            await db.Database.ExecuteSqlRawAsync(SqlRetiroColumnas.EliminarSiVacia(x.Tabla, x.Columna), ct);
        }
        else if (db.Database.ProviderName == ProveedorSqlite)
        {
            if (await ContarConValorAsync(db, x, ct) > 0) return false;
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE [{x.Tabla}] DROP COLUMN [{x.Columna}]", ct);
        }
        // The result comes from checking again, so on SQL Server false means the statement kept
        // the column because it still had content.
        return !await ExisteAsync(db, x, ct);
    }
}
