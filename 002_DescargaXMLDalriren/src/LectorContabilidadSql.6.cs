using DescargaXML.Core.Servicios;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Dalriren;

public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    public async Task<IdentidadBaseContable> LeerAsync(
        string alias, CancellationToken ct)
    {
        // An invalid alias is reported as pending, the same as a missing database, and no
        // connection is opened for it.
        if (!NombreBaseContable.EsValido(alias))
            return IdentidadBaseContable.SinLectura(
                EstadoIdentidadBase.PendienteContabilidad);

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
                var hallada = await existe.ExecuteScalarAsync(ct);
                // A null scalar means no database matched the alias. The probe connection string
                // is built only after this, so it is never opened for a missing name.
                if (hallada is null)
                    return IdentidadBaseContable.SinLectura(EstadoIdentidadBase.PendienteContabilidad);
            }

            var cadena = CadenaSondeo(_opciones.PlantillaConexionContabilidad, alias);

            await using var cnContabilidad = new SqlConnection(cadena);
            await cnContabilidad.OpenAsync(ct);
            await using var comando = new SqlCommand(ConsultaIdentidad, cnContabilidad);
            await using var lector = await comando.ExecuteReaderAsync(ct);
            // An identity query that returns no row still counts as readable, with all three
            // values null.
            if (!await lector.ReadAsync(ct))
                return new IdentidadBaseContable(EstadoIdentidadBase.Legible, null, null, null);

            return new IdentidadBaseContable(
                EstadoIdentidadBase.Legible,
                IdentidadBaseContable.NormalizarGuid(LeerCadena(lector, 0)),
                IdentidadBaseContable.NormalizarRfc(LeerCadena(lector, 1)),
                IdentidadBaseContable.NormalizarNombre(LeerCadena(lector, 2)));
        }
        catch (SqlException ex)
        {
            // The state is derived from every error number in the exception, not just the first.
            var estado = EstadoPorErrores(ex.Errors.Cast<SqlError>().Select(e => e.Number));
            if (estado == EstadoIdentidadBase.SinPermiso)
                _logger.LogInformation(ex, "Sin permiso de lectura en {Base}", alias);
            else
                _logger.LogWarning(ex, "No se pudo leer la identidad de la base contable {Base}", alias);
            return IdentidadBaseContable.SinLectura(estado);
        }
        catch (InvalidOperationException ex)
        {
            // Invalid-operation failures are reported as unreadable.
            _logger.LogWarning(ex, "No se pudo leer la identidad de la base contable {Base}", alias);
            return IdentidadBaseContable.SinLectura(EstadoIdentidadBase.Ilegible);
        }
    }
}
