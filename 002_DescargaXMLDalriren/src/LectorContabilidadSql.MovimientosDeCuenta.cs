/*
 * Returns one page of journal-entry lines for a single account within a range of accounting
 * periods, together with the total number of matching lines. It opens one connection for the
 * company named by alias and loads the type-name lookup first. It then runs a count query and a
 * paged row query in that order, and both use the same filter parameters from ParametrosFiltro.
 * Each row is mapped into a MovimientoContable with helper readers for nullable text and amounts.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Dalriren;

/// <summary>
/// Lector de pólizas contables por SQL directo.
/// </summary>
public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    public async Task<PaginaMovimientosContables> MovimientosDeCuentaAsync(
        string alias, int idCuenta, PeriodoContable desde, PeriodoContable hasta,
        int omitir, int tomar, CancellationToken ct)
    {
        ValidarAlias(alias);
        // A non-positive page size returns an empty page with total 0, without opening a
        // connection, so callers get no count for such a request.
        if (tomar <= 0)
            return new PaginaMovimientosContables(Array.Empty<MovimientoContable>(), 0);
        // SQL Server rejects a negative OFFSET, so a negative skip is treated as 0.
        omitir = Math.Max(0, omitir);

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // The names are loaded before either command runs, so the row loop below can resolve each
        // type without issuing another query while the reader holds the connection.
        var nombresTipo = await LeerTiposAsync(conexion, ct);

        const string consultaTotal =
            "SELECT COUNT(*) FROM dbo.MovimientosPoliza m JOIN dbo.Polizas p ON p.Id = m.IdPoliza WHERE p.Clase = 1 AND m.IdCuenta = @cuenta AND p.Periodo <= 13 AND (p.Ejercicio * 100 + p.Periodo) BETWEEN @desde AND @hasta";
        int total;
        await using (var comando = new SqlCommand(consultaTotal, conexion) { CommandTimeout = TiempoCruce })
        {
            // ParametrosFiltro is called once per command because a SqlParameter already added to
            // one command's collection cannot be added to another's.
            comando.Parameters.AddRange(ParametrosFiltro(idCuenta, desde, hasta));
            // COUNT(*) comes back as a boxed object and is converted to int. It is the count of
            // all matching lines, not just this page.
            total = Convert.ToInt32(await comando.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }

        var lista = new List<MovimientoContable>();
        // The period key is Ejercicio*100+Periodo, so exercise 2023 period 4 becomes 202304 and
        // compares in range order. The ORDER BY ends with NumMovto so OFFSET/FETCH pages are
        // deterministic and do not overlap.
        const string consulta = """
            SELECT p.Id, p.Ejercicio, p.Periodo, p.TipoPol, p.Folio, p.Fecha, p.Concepto, p.Guid,
                   m.NumMovto, m.IdCuenta, m.TipoMovto, m.Importe, m.ImporteME, m.Referencia, m.Concepto, m.Fecha, m.Guid
            FROM dbo.MovimientosPoliza m
            JOIN dbo.Polizas p ON p.Id = m.IdPoliza
            WHERE p.Clase = 1 AND m.IdCuenta = @cuenta AND p.Periodo <= 13 AND (p.Ejercicio * 100 + p.Periodo) BETWEEN @desde AND @hasta
            ORDER BY p.Ejercicio, p.Periodo, p.Id, m.NumMovto
            OFFSET @omitir ROWS FETCH NEXT @tomar ROWS ONLY
            """;
        await using (var comando = new SqlCommand(consulta, conexion) { CommandTimeout = TiempoCruce })
        {
            comando.Parameters.AddRange(ParametrosFiltro(idCuenta, desde, hasta));
            comando.Parameters.Add(new SqlParameter("@omitir", SqlDbType.Int) { Value = omitir });
            comando.Parameters.Add(new SqlParameter("@tomar", SqlDbType.Int) { Value = tomar });

            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // The type code is read once because it feeds both TipoPol and the name lookup.
                var tipoSat = lector.GetInt32(3);
                lista.Add(new MovimientoContable(
                    Base: alias,
                    IdPoliza: lector.GetInt32(0),
                    Ejercicio: lector.GetInt32(1),
                    Periodo: lector.GetInt32(2),
                    TipoPol: tipoSat,
                    TipoPoliza: NombreTipo(nombresTipo, tipoSat),
                    Folio: lector.GetInt32(4),
                    FechaPoliza: lector.IsDBNull(5) ? null : lector.GetDateTime(5),
                    ConceptoPoliza: TextoONulo(lector, 6),
                    GuidPoliza: TextoONulo(lector, 7),
                    NumMovto: lector.GetInt32(8),
                    IdCuenta: lector.GetInt32(9),
                    Cargo: lector.IsDBNull(10) || !lector.GetBoolean(10),
                    Importe: Monto(lector, 11),
                    ImporteME: Monto(lector, 12),
                    Referencia: Limpio(TextoONulo(lector, 13)),
                    ConceptoMovimiento: TextoONulo(lector, 14),
                    FechaMovimiento: lector.IsDBNull(15) ? null : lector.GetDateTime(15),
                    GuidMovimiento: TextoONulo(lector, 16)));
            }
        }

        return new PaginaMovimientosContables(lista, total);
    }

    /// <summary>Parámetros de <see cref="FiltroMovimientos"/>: la cuenta y las claves Ejercicio*100+Periodo del rango.</summary>
    private static SqlParameter[] ParametrosFiltro(int idCuenta, PeriodoContable desde, PeriodoContable hasta) =>
    [
        new SqlParameter("@cuenta", SqlDbType.Int) { Value = idCuenta },
        new SqlParameter("@desde", SqlDbType.Int) { Value = desde.Anio * 100 + desde.Periodo },
        new SqlParameter("@hasta", SqlDbType.Int) { Value = ClaveTopeMovimientos(hasta) },
    ];
}
