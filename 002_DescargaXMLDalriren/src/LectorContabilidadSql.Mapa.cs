/*
 * Builds and caches a map from each normalized GUID to the accounting databases that report it.
 * One connection reads the database names, checks that each exists, then each database is opened
 * on its own to read its GUID. A database that fails with a permission or other error is logged,
 * added to the exclusion list and counted by kind, and the loop goes on. Those two counts decide
 * how long the cached map lives. Only a failure to read the name list aborts the build.
 */
using System.Data;
using DescargaXML.Core.Servicios;
using DescargaXML.Dalriren;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Dalriren;

/// <summary>
/// <see cref="ILectorContabilidad"/> real sobre SQL Server.
/// </summary>
public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    private async Task<MapaContable> ObtenerMapaAsync(CancellationToken ct) =>
        (await _cache.GetOrCreateAsync(ClaveCache, async entrada =>
        {
            var depurados = new List<string>();
            // This connection serves both the name list and every existence check in the loop, so
            // it stays open until the lambda ends.
            await using var conGenerales = new SqlConnection(_opciones.ConexionGenerales);
            try
            {
                await conGenerales.OpenAsync(ct);
                await using var comandoLista = new SqlCommand(ConsultaAlias, conGenerales);
                // The reader lives only inside the try block, so it is closed before the loop runs
                // new commands on the same connection.
                await using var reader = await comandoLista.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    depurados.Add(reader.GetString(0));
            }
            catch (SqlException e)
            {
                // Sin la lista no hay punteros que leer. Se eleva con el mensaje accionable.
                throw new InvalidOperationException(
                    "No se pudo leer GeneralesSQL.ListaEmpresas; revisa el permiso de lectura de la app.", e);
            }

            var mapa = new Dictionary<string, List<string>>();
            var guidsExcluidos = new List<string>();
            int excluidasPorPermiso = 0, excluidasPorError = 0;
            foreach (var baseContable in depurados)
            {
                // Invalid names are skipped silently and are not counted as excluded.
                if (!NombreBaseContable.EsValido(baseContable)) continue;

                try
                {
                    await using var existe = new SqlCommand(ConsultaExiste, conGenerales);
                    existe.Parameters.Add(new SqlParameter("@nombre", SqlDbType.NVarChar, 128)
                    { Value = baseContable });
                    // A null result means no row was found, so the database is dropped without
                    // counting as an error.
                    if (await existe.ExecuteScalarAsync(ct) is null) continue;

                    await using var conBase = new SqlConnection(CadenaSondeo(_opciones.PlantillaConexionContabilidad, baseContable));
                    await conBase.OpenAsync(ct);

                    await using var consultaGuid = new SqlCommand(ConsultaGuid, conBase);
                    // A non-string or unparseable value is skipped the same way.
                    if (await consultaGuid.ExecuteScalarAsync(ct) is not string guid || !Guid.TryParse(guid, out var guidParseado))
                        continue;

                    // For example, "ABCDEF0123456789ABCDEF0123456789" becomes
                    // "abcdef01-2345-6789-abcd-ef0123456789".
                    var guidNormalizado = guidParseado.ToString("D").ToLowerInvariant();
                    // Databases that share a GUID end up in one list, in the order they were read.
                    if (!mapa.TryGetValue(guidNormalizado, out var lista))
                        mapa[guidNormalizado] = lista = [];
                    lista.Add(baseContable);
                }
                catch (SqlException e) when (EsFallaDePermiso(e.Errors.Cast<SqlError>().Select(e => e.Number)))
                {
                    // Falla permanente, no transitoria: se cuenta aparte para la vigencia de caché.
                    _logger.LogInformation(e, "Sin permiso de lectura en {Base} (falla permanente, no transitoria)", baseContable);
                    // The database name, not a GUID, is stored here.
                    guidsExcluidos.Add(baseContable);
                    excluidasPorPermiso++;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Falla transitoria: se excluye la base y se sigue con las demás.
                    _logger.LogWarning(e, "No se pudo leer Parametros de {Base}", baseContable);
                    guidsExcluidos.Add(baseContable);
                    excluidasPorError++;
                }
            }

            // The expiry is set before returning, so the cache stores the entry with a lifetime
            // that depends on both failure counts.
            entrada.AbsoluteExpirationRelativeToNow = VigenciaMapa(excluidasPorPermiso, excluidasPorError);
            return new MapaContable(mapa, guidsExcluidos);
        }))!;
}
