/*
 * Reads the identity of an accounting database named by an alias in two steps: first it checks
 * that the alias exists, using the connection to the Generales database, and then it opens a
 * connection built from the accounting template to query the database itself. LeerIdentidadAsync
 * returns the GUID, RFC and name, each normalized, and turns SQL and connection failures into a
 * state value. LeerGuidContableAsync returns only the GUID and catches only permission failures.
 */
using DescargaXML.Core.Servicios;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Dalriren;

public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    public async Task<IdentidadBaseContable> LeerIdentidadAsync(
        string alias, CancellationToken ct)
    {
        // An invalid alias is reported as NoExiste, the same as a missing database, and no
        // connection is opened for it.
        if (!NombreBaseContable.EsValido(alias))
            return IdentidadBaseContable.SinLectura(
                EstadoIdentidadBase.NoExiste);

        try
        {
            // La existencia se verifica contra la conexión de la base de Generales, no contra
            // una construida al vuelo con el alias: sustituir el nombre en la cadena de
            // conexión tomaría por "existente" a cualquier base del motor que el alias
            // resolviera por postura (por ejemplo otro ejercicio al restar el año).
            await using (var generales = new SqlConnection(_opciones.ConexionGenerales))
            {
                await generales.OpenAsync(ct);
                await using var existe = new SqlCommand(ConsultaExiste, generales);
                existe.Parameters.Add(new SqlParameter("@nombre", System.Data.SqlDbType.NVarChar, 128)
                    { Value = alias });
                // ExecuteScalarAsync returns null only when the query yields no row, so only that
                // case counts as missing. A row whose first column is NULL comes back as DBNull
                // and passes as existing.
                var hallada = await existe.ExecuteScalarAsync(ct);
                if (hallada is null)
                    return IdentidadBaseContable.SinLectura(EstadoIdentidadBase.NoExiste);
            }

            // The connection string is built from the alias only after the alias has been
            // confirmed. The Generales connection has already been disposed by the block above.
            var cadena = CadenaSondeo(_opciones.PlantillaConexionContabilidad, alias);

            await using var cnContabilidad = new SqlConnection(cadena);
            await cnContabilidad.OpenAsync(ct);
            await using var comando = new SqlCommand(ConsultaIdentidad, cnContabilidad);
            await using var lector = await comando.ExecuteReaderAsync(ct);
            // An empty result is still Legible, with all three fields null, which sets it apart
            // from the SinLectura states used when the database cannot be read.
            if (!await lector.ReadAsync(ct))
                return new IdentidadBaseContable(EstadoIdentidadBase.Legible, null, null, null);

            return new IdentidadBaseContable(
                EstadoIdentidadBase.Legible,
                IdentidadBaseContable.NormalizarGuid(TextoONulo(lector, 0)),
                IdentidadBaseContable.NormalizarRfc(TextoONulo(lector, 1)),
                IdentidadBaseContable.NormalizarNombre(TextoONulo(lector, 2)));
        }
        catch (SqlException ex)
        {
            // Every error number carried by the exception goes to EstadoPorErrores, which picks
            // the state. Only SinPermiso is logged at Information level; all other states are
            // logged as warnings.
            var estado = EstadoPorErrores(ex.Errors.Cast<SqlError>().Select(e => e.Number));
            if (estado == EstadoIdentidadBase.SinPermiso)
                _logger.LogInformation(ex, "Sin permiso de lectura en {Base}", alias);
            else
                _logger.LogWarning(ex, "No se pudo leer la identidad de la base contable {Base}", alias);
            return IdentidadBaseContable.SinLectura(estado);
        }
        catch (InvalidOperationException ex)
        {
            // This exception, for example from a connection that cannot be opened or a bad
            // template, maps to NoSeLee instead of a state derived from SQL error numbers.
            _logger.LogWarning(ex, "No se pudo leer la identidad de la base contable {Base}", alias);
            return IdentidadBaseContable.SinLectura(EstadoIdentidadBase.NoSeLee);
        }
    }

    public async Task<ResultadoGuidContable> LeerGuidContableAsync(string alias, CancellationToken ct)
    {
        if (!NombreBaseContable.EsValido(alias))
            return new ResultadoGuidContable(EstadoGuidContable.NoExiste, null);

        try
        {
            await using (var generales = new SqlConnection(_opciones.ConexionGenerales))
            {
                await generales.OpenAsync(ct);
                await using var existe = new SqlCommand(ConsultaExiste, generales);
                existe.Parameters.Add(new SqlParameter("@nombre", System.Data.SqlDbType.NVarChar, 128)
                    { Value = alias });
                if (await existe.ExecuteScalarAsync(ct) is null)
                    return new ResultadoGuidContable(EstadoGuidContable.NoExiste, null);
            }

            await using var cnContabilidad = new SqlConnection(CadenaSondeo(_opciones.PlantillaConexionContabilidad, alias));
            await cnContabilidad.OpenAsync(ct);
            await using var comando = new SqlCommand(ConsultaGuid, cnContabilidad);
            // Both a missing row (null) and a NULL column (DBNull) become null. Any other value is
            // turned into invariant-culture text, and if NormalizarGuid rejects it the result is
            // SinGuid.
            var valor = await comando.ExecuteScalarAsync(ct);
            var guid = IdentidadBaseContable.NormalizarGuid(
                valor is null or DBNull ? null : Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture));
            return guid is null
                ? new ResultadoGuidContable(EstadoGuidContable.SinGuid, null)
                : new ResultadoGuidContable(EstadoGuidContable.Ok, guid);
        }
        catch (SqlException ex) when (EsFallaDePermiso(ex.Errors.Cast<SqlError>().Select(e => e.Number)))
        {
            _logger.LogInformation(ex, "Sin permiso de lectura en {Base}", alias);
            return new ResultadoGuidContable(EstadoGuidContable.SinPermiso, null);
        }
    }
}
