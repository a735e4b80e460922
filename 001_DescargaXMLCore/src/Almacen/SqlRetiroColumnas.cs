namespace DescargaXML.Core.Almacen;

/// <summary>
/// Columnas <c>byte[]</c> que la conversion del almacen de archivos deja sin uso. El script SQL que las
/// retira en el cliente se genera de esta misma lista, asi la migracion y el guion nunca se desalinean.
///
/// Cada sentencia va dentro de <c>EXEC</c>, de modo que el lote compila aunque la columna ya no exista.
/// </summary>
public static class SqlRetiroColumnas
{
    public const string ProveedorSqlServer = "Microsoft.EntityFrameworkCore.SqlServer";

    public const string TablaResultadoJson = "DeterminacionesIva";

    public const string ColumnaResultadoJson = "ResultadoJson";

    /// <summary>
    /// Anything outside the list throws, so only names listed here reach the generated SQL.
    /// </summary>
    public static ColumnaRetirable Obtener(string tabla, string columna) =>
        Columnas.FirstOrDefault(c => c.Tabla == tabla && c.Columna == columna)
        ?? throw new ArgumentException($"Columna fuera de la lista de retiro: {tabla}.{columna}.");

    /// <summary>
    /// Borra solo si no queda nada dentro. Si la columna ya no existe, el guion no hace nada, asi que
    /// repetirlo no falla.
    /// </summary>
    public static string EliminarSiVacia(string tabla, string columna)
    {
        var c = Obtener(tabla, columna);
        // Matches rows that still hold data. For text columns, an empty string counts as empty as
        // well.
        var vacio = c.EsTexto ? $"[{c.Columna}] IS NOT NULL AND [{c.Columna}] <> ''" : $"[{c.Columna}] IS NOT NULL";
        // The column is dropped only when no row matches that condition.
        // Any default constraint on the column is dropped first, since it would block the column drop.
        var sentencia = $"IF NOT EXISTS (SELECT 1 FROM [dbo].[{c.Tabla}] WHERE {vacio}) BEGIN " +
            $"DECLARE @df sysname = (SELECT d.name FROM sys.default_constraints d JOIN sys.columns k " +
            $"ON k.object_id = d.parent_object_id AND k.column_id = d.parent_column_id " +
            $"WHERE d.parent_object_id = OBJECT_ID(N'[dbo].[{c.Tabla}]') AND k.name = N'{c.Columna}'); " +
            $"IF @df IS NOT NULL BEGIN DECLARE @q nvarchar(max) = N'ALTER TABLE [dbo].[{c.Tabla}] DROP CONSTRAINT ' + QUOTENAME(@df); EXEC(@q); END " +
            $"ALTER TABLE [dbo].[{c.Tabla}] DROP COLUMN [{c.Columna}] END";
        // COL_LENGTH is NULL for a missing column, so running the script again does nothing.
        return $"IF COL_LENGTH(N'[dbo].[{c.Tabla}]', N'{c.Columna}') IS NOT NULL\n" +
            $"EXEC('{Escapar(sentencia)}');";
    }

    /// <summary>Deja <c>ResultadoJson</c> como nullable en lugar de borrarla (21.3.10).</summary>
    public static string HacerNullableResultadoJson() =>
        "IF COL_LENGTH(N'[dbo].[DeterminacionesIva]', N'ResultadoJson') IS NOT NULL\n" +
        "EXEC('ALTER TABLE [dbo].[DeterminacionesIva] ALTER COLUMN [ResultadoJson] nvarchar(max) NULL');";

    public static string RestaurarColumna(string tabla, string columna)
    {
        var c = Obtener(tabla, columna);
        return $"IF COL_LENGTH(N'[dbo].[{c.Tabla}]', N'{c.Columna}') IS NULL\n" +
            $"EXEC('ALTER TABLE [dbo].[{c.Tabla}] ADD [{c.Columna}] {Definicion(c)}');";
    }

    /// <summary>
    /// Text columns come back NOT NULL with an empty-string default; the four quotes become two
    /// once EXEC unwraps the string. Binary columns come back nullable.
    /// </summary>
    private static string Definicion(ColumnaRetirable c) =>
        c.EsTexto ? $"{c.TipoSql} NOT NULL DEFAULT ''''" : $"{c.TipoSql} NULL";

    /// <summary>Duplica las comillas para meter la sentencia dentro de <c>EXEC('...')</c>.</summary>
    private static string Escapar(string sql) => sql.Replace("'", "''");

    /// <summary>
    /// One entry per table and column pair. A table can appear more than once.
    /// </summary>
    public static readonly IReadOnlyList<ColumnaRetirable> Columnas =
    [
        new("OpinionesCumplimiento", "Pdf", false),
        new("ConstanciasFiscales", "Pdf", false),
        new("DocumentosDeclaracion", "Pdf", false),
        new("AcusesContabilidad", "Pdf", false),
        new("NotificacionesBuzon", "PdfAviso", false),
        new("NotificacionesBuzon", "PdfActo", false),
        new("NotificacionesBuzon", "PdfAcuse", false),
        new("VisorNominaAnual", "PdfDetalleMensual", false),
        new("DeterminacionesIva", "ResultadoJson", true)
    ];

    public sealed record ColumnaRetirable(string Tabla, string Columna, bool EsTexto)
    {
        public string TipoSql => EsTexto ? "nvarchar(max)" : "varbinary(max)";
    }
}
