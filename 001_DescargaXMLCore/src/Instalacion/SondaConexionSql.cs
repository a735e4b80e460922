/*
 * Checks an installation's SQL credentials: it opens the app database and asks whether the login
 * is sysadmin or db_owner there, then opens DB_Directory and GeneralesSQL with a trivial query.
 * Only SqlException is turned into a message. The first failure is returned as text for the user,
 * and null means every check passed.
 */
using Microsoft.Data.SqlClient;

namespace DescargaXML.Core.Instalacion;

/// <inheritdoc cref="ISondaConexionSql" />
public sealed class SondaConexionSql : ISondaConexionSql
{
    /// <summary>
    /// La app necesita escribir en su base: basta con ser sysadmin o db_owner. Lo que no se puede saber cuenta como 0.
    /// </summary>
    private const string ConsultaPuedeEscribir = "SELECT CAST(ISNULL(IS_SRVROLEMEMBER('sysadmin'), 0) AS int) + CAST(ISNULL(IS_ROLEMEMBER('db_owner'), 0) AS int)";

    public async Task<string?> ProbarAsync(ConexionesSql conexiones, CancellationToken ct)
    {
        try
        {
            await using var conexion = new SqlConnection(conexiones.AppDb);
            await conexion.OpenAsync(ct);

            await using var comando = new SqlCommand(ConsultaPuedeEscribir, conexion);
            // The query adds two flags, each 0 or 1, so any result of 1 or 2 passes and 0 means
            // the login holds neither role.
            var permisos = Convert.ToInt32(await comando.ExecuteScalarAsync(ct));
            if (permisos == 0)
                return "El usuario se conecta, pero no puede escribir en la base de Control Agent (necesita ser sysadmin o db_owner).";
        }
        catch (SqlException error)
        {
            return $"No se pudo conectar a la base de Control Agent: {error.Message}";
        }

        // These read checks run only after the write check passes. They go in this order and stop
        // at the first database that fails.
        foreach (var (nombre, cadena) in new[] { ("DB_Directory", conexiones.Directorio), ("GeneralesSQL", conexiones.Generales) })
        {
            try
            {
                await using var conexion = new SqlConnection(cadena);
                await conexion.OpenAsync(ct);
                await using var comando = new SqlCommand("SELECT 1", conexion);
                await comando.ExecuteScalarAsync(ct);
            }
            catch (SqlException error)
            {
                return $"El usuario no puede leer la base {nombre}: {error.Message}";
            }
        }

        // null is the success signal.
        return null;
    }
}
