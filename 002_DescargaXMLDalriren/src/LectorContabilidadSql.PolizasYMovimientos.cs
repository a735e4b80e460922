/*
 * Reads accounting data for one or more database aliases from SQL Server: the catalog used for
 * matching, account balances, posted movements, CFDI UUID associations and the policy-type
 * catalog. Every public method validates its alias, opens its own connection and closes it before
 * returning, so calls share no state and can run in any order. Long id lists are split into
 * batches and sent as generated IN-clause parameters. Rows from the movement queries go through
 * MapearMovimiento, which reads columns by position, so both movement SELECT lists must keep the
 * same column order.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Dalriren;

/// <summary>
/// Lee las pólizas desde SQL Server por solo lectura, con SqlClient directo, consultando por lote
/// y materializando el detalle.
/// </summary>
public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    /// <summary>
    /// Catálogo para el cruce: mascarilla, ejercicios, cuentas afectables con código SAT y el número de
    /// afectables sin agrupador. Es acotado: solo cuentas cuyo agrupador SAT cae en un código relevante.
    /// </summary>
    public async Task<CatalogoCruceContable> CatalogoCruceAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Both stay null when the query returns no row, and only the first row is read if there
        // are several.
        string? mascarilla = null;
        string? estruct = null;
        await using (var comando = new SqlCommand(ConsultaMascarilla, conexion) { CommandTimeout = TiempoCruce })
        {
            await using var lector = await comando.ExecuteReaderAsync(ct);
            if (await lector.ReadAsync(ct))
            {
                mascarilla = Limpio(TextoONulo(lector, 0));
                estruct = Limpio(TextoONulo(lector, 1));
            }
        }

        // Each row gives two integers in columns 0 and 1, passed in that order after the alias.
        var ejercicios = new List<EjercicioContable>();
        await using (var cEje = new SqlCommand(ConsultaEjercicios, conexion) { CommandTimeout = TiempoCruce })
        await using (var lEje = await cEje.ExecuteReaderAsync(ct))
        {
            while (await lEje.ReadAsync(ct))
            {
                ejercicios.Add(new EjercicioContable(alias, lEje.GetInt32(0), lEje.GetInt32(1)));
            }
        }

        var cuentas = new List<CuentaCruceContable>();
        await using (var comando = new SqlCommand(ConsultaCuentasCruce, conexion) { CommandTimeout = TiempoCruce })
        await using (var lector = await comando.ExecuteReaderAsync(ct))
        {
            while (await lector.ReadAsync(ct))
            {
                // Text columns become trimmed empty strings when NULL, the two flags count as
                // false when NULL, and column 6 stays a nullable int.
                cuentas.Add(new CuentaCruceContable(
                    alias,
                    lector.GetInt32(0),
                    (TextoONulo(lector, 1) ?? "").Trim(),
                    (TextoONulo(lector, 2) ?? "").Trim(),
                    (TextoONulo(lector, 3) ?? "").Trim(),
                    !lector.IsDBNull(4) && lector.GetBoolean(4),
                    !lector.IsDBNull(5) && lector.GetBoolean(5),
                    lector.IsDBNull(6) ? null : lector.GetInt32(6),
                    Limpio(TextoONulo(lector, 7))));
            }
        }

        // Convert.ToInt32 turns a null scalar into 0, for example when the query returns no row.
        await using var cSin = new SqlCommand(ConsultaAfectablesSinAgrupador, conexion) { CommandTimeout = TiempoCruce };
        var sinAgrupador = Convert.ToInt32(await cSin.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);

        return new CatalogoCruceContable(alias, mascarilla, estruct, ejercicios, cuentas, sinAgrupador);
    }

    /// <summary>Saldos de las cuentas en los ejercicios dados. Los 14 importes, por posición.</summary>
    public async Task<IReadOnlyList<SaldoCuentaContable>> SaldosCuentasAsync(
        string alias, IReadOnlyCollection<int> idsCuenta, IReadOnlyCollection<int> idsEjercicio, CancellationToken ct)
    {
        ValidarAlias(alias);
        var resultado = new List<SaldoCuentaContable>();
        // An empty list of accounts or exercises returns at once without opening a connection.
        if (idsCuenta.Count == 0 || idsEjercicio.Count == 0)
        {
            return resultado;
        }

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Builds "Importes1, Importes2, …, Importes14", which become reader columns 4 to 17 after
        // the four leading columns.
        var columnas = string.Join(", ", Enumerable.Range(1, 14).Select(i => $"Importes{i}"));
        var ejercicios = idsEjercicio.Distinct().ToList();
        // Only account ids are batched; the deduplicated exercise list is sent again with every
        // batch. The prefixes "c" and "x" keep the two sets of parameter names apart, since both
        // counters start at 0.
        foreach (var lote in Particionar(idsCuenta.Distinct().ToList(), TamanoLote))
        {
            var (inCuentas, parCuentas) = ClausulaIn("c", lote, SqlDbType.Int, 0);
            var (inEjercicios, parEjercicios) = ClausulaIn("x", ejercicios, SqlDbType.Int, 0);

            await using var comando = new SqlCommand
            {
                Connection = conexion,
                CommandTimeout = TiempoCruce,
                CommandText =
                    $"SELECT IdCuenta, Ejercicio, Tipo, SaldoIni, {columnas}\r\n" +
                    $"FROM dbo.SaldosCuentas\r\n" +
                    $"WHERE Tipo BETWEEN 1 AND 6 AND IdCuenta IN ({inCuentas}) AND Ejercicio IN ({inEjercicios})",
            };
            comando.Parameters.AddRange(parCuentas.ToArray());
            comando.Parameters.AddRange(parEjercicios.ToArray());

            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // Column 4 + i fills slot i, so Importes1 at column 4 lands in importes[0] and
                // Importes14 at column 17 in importes[13].
                var importes = new decimal[14];
                for (var i = 0; i < 14; i++)
                {
                    importes[i] = Monto(lector, 4 + i);
                }

                resultado.Add(new SaldoCuentaContable(
                    alias,
                    lector.GetInt32(0),
                    lector.GetInt32(1),
                    lector.GetInt32(2),
                    Monto(lector, 3),
                    importes));
            }
        }

        return resultado;
    }

    /// <summary>
    /// Returns the movements of class-1 policies in the given periods, kept only when their account
    /// is among idsCuenta.
    /// </summary>
    public async Task<IReadOnlyList<MovimientoContable>> MovimientosAsync(
        string alias,
        IReadOnlyCollection<PeriodoContable> periodos,
        IReadOnlyCollection<int> idsCuenta,
        CancellationToken ct)
    {
        ValidarAlias(alias);
        var resultado = new List<MovimientoContable>();
        // An empty period or account list returns an empty result without querying.
        if (periodos.Count == 0 || idsCuenta.Count == 0)
        {
            return resultado;
        }

        // The account filter runs in memory, not in SQL. The query brings every movement in the
        // periods, and the set drops the rest, so duplicate account ids don't matter.
        var cuentas = idsCuenta.ToHashSet();

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);
        // The type catalog is read before the main reader opens, so the two reads never share the
        // connection at the same time.
        var tipos = await LeerTiposAsync(conexion, ct);

        var (filtro, parametros) = ClausulaPeriodos("m.", periodos);

        await using var comando = new SqlCommand
        {
            Connection = conexion,
            CommandTimeout = TiempoCruce,
            CommandText =
                "SELECT p.Id, p.Ejercicio, p.Periodo, p.TipoPol, p.Folio, p.Fecha, p.Concepto, p.Guid,\r\n" +
                "       m.NumMovto, m.IdCuenta, m.TipoMovto, m.Importe, m.ImporteME, m.Referencia, m.Concepto, m.Fecha, m.Guid,\r\n" +
                "       LTRIM(RTRIM(s.Codigo))\r\n" +
                "FROM dbo.MovimientosPoliza m\r\n" +
                "JOIN dbo.Polizas p ON p.Id = m.IdPoliza\r\n" +
                "LEFT JOIN dbo.SegmentosNegocio s ON s.Id = m.IdSegNeg\r\n" +
                $"WHERE p.Clase = 1 AND ({filtro})",
        };
        comando.Parameters.AddRange(parametros.ToArray());

        await using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            // Column 9 is m.IdCuenta in the SELECT list.
            if (cuentas.Contains(lector.GetInt32(9)))
            {
                resultado.Add(MapearMovimiento(lector, alias, tipos));
            }
        }

        return resultado;
    }

    /// <summary>Convierte un movimiento del lector a la entidad. Compartido por los lectores por fecha, por cuenta y por póliza.</summary>
    private static MovimientoContable MapearMovimiento(SqlDataReader lector, string alias, Dictionary<int, string> tipos)
    {
        // Ordinals follow the SELECT list shared by MovimientosAsync and
        // MovimientosDePolizasAsync: 0–7 come from the policy, 8–16 from the movement, and 17 is
        // the trimmed segment code, NULL when the LEFT JOIN finds no segment. The flag from column
        // 10 is true when TipoMovto is NULL or false.
        var tipoPol = lector.GetInt32(3);
        return new MovimientoContable(
            alias,
            lector.GetInt32(0), lector.GetInt32(1), lector.GetInt32(2), tipoPol, NombreTipo(tipos, tipoPol), lector.GetInt32(4),
            lector.IsDBNull(5) ? null : lector.GetDateTime(5), TextoONulo(lector, 6), TextoONulo(lector, 7),
            lector.GetInt32(8), lector.GetInt32(9), lector.IsDBNull(10) || !lector.GetBoolean(10),
            Monto(lector, 11), Monto(lector, 12), Limpio(TextoONulo(lector, 13)), TextoONulo(lector, 14),
            lector.IsDBNull(15) ? null : lector.GetDateTime(15), TextoONulo(lector, 16), Limpio(TextoONulo(lector, 17)));
    }

    /// <summary>
    /// Falls back to the number as invariant text, so a TipoPol of 7 missing from the catalog
    /// becomes "7".
    /// </summary>
    private static string NombreTipo(Dictionary<int, string> tipos, int tipoPol) =>
        tipos.TryGetValue(tipoPol, out var nombre) ? nombre : tipoPol.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the ids among idsPoliza that have at least one movement on an account whose SAT
    /// grouping code starts with "102". Ids with no such movement, or that don't exist, are simply
    /// absent.
    /// </summary>
    public async Task<IReadOnlySet<int>> PolizasConBancoAsync(string alias, IReadOnlyCollection<int> idsPoliza, CancellationToken ct)
    {
        ValidarAlias(alias);
        var conBanco = new HashSet<int>();
        if (idsPoliza.Count == 0)
        {
            return conBanco;
        }

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Ids are deduplicated and queried in batches, and the set absorbs any id that shows up in
        // more than one row.
        foreach (var lote in Particionar(idsPoliza.Distinct().ToList(), TamanoLote))
        {
            var (inPolizas, parametros) = ClausulaIn("p", lote, SqlDbType.Int, 0);
            await using var comando = new SqlCommand
            {
                Connection = conexion,
                CommandTimeout = TiempoCruce,
                CommandText =
                    "SELECT DISTINCT m.IdPoliza\r\n" +
                    "FROM dbo.MovimientosPoliza m\r\n" +
                    "JOIN dbo.Cuentas c ON c.Id = m.IdCuenta\r\n" +
                    "JOIN dbo.AgrupadoresSAT g ON g.Id = c.IdAgrupadorSAT\r\n" +
                    $"WHERE m.IdPoliza IN ({inPolizas}) AND g.Codigo LIKE '102%'",
            };
            comando.Parameters.AddRange(parametros.ToArray());
            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                conBanco.Add(lector.GetInt32(0));
            }
        }

        return conBanco;
    }

    /// <summary>
    /// Las asociaciones <c>XML→Póliza</c> del DALRIREN: por póliza (Guid de la póliza) o por movimiento
    /// (Guid del movimiento). Se distinguen por la ruta de cruce; solo la de movimiento lleva su Guid.
    /// </summary>
    public async Task<IReadOnlyList<UuidPolizaContable>> UuidsPolizasAsync(
        string alias, IReadOnlyCollection<PeriodoContable> periodos, CancellationToken ct)
    {
        // The set drops pairs equal under UuidPolizaContable's equality, for example the same link
        // returned twice, and the returned list has no guaranteed order.
        ValidarAlias(alias);
        var pares = new HashSet<UuidPolizaContable>();
        if (periodos.Count == 0)
        {
            return pares.ToList();
        }

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Both queries reuse the same filter text, so they also need the same parameter names.
        var (filtro, parametros) = ClausulaPeriodos("p.", periodos);
        var consultas = new[]
        {
            // (póliza|movimiento): la póliza ya viene filtrada por periodo. NULL = sin Guid de movimiento.
            ("SELECT a.UUID, p.Id, NULL\r\nFROM dbo.AsocCFDIs a\r\nJOIN dbo.Polizas p ON p.Guid = a.GuidRef\r\nWHERE a.AppType = 'Contabilidad' AND p.Clase = 1 AND (" + filtro + ")", false),
            ("SELECT a.UUID, p.Id, m.Guid\r\nFROM dbo.AsocCFDIs a\r\nJOIN dbo.MovimientosPoliza m ON m.Guid = a.GuidRef\r\nJOIN dbo.Polizas p ON p.Id = m.IdPoliza\r\nWHERE a.AppType = 'Contabilidad' AND p.Clase = 1 AND (" + filtro + ")", true),
        };

        // The policy-level query runs first with movimiento false, then the movement-level one
        // with movimiento true.
        foreach (var (sql, movimiento) in consultas)
        {
            await using var comando = new SqlCommand { Connection = conexion, CommandTimeout = TiempoCruce, CommandText = sql };
            // Fresh SqlParameter objects are built for each command because one SqlParameter can't
            // sit in two commands' parameter collections. Each value is sent as Int.
            foreach (var p in parametros)
            {
                comando.Parameters.Add(new SqlParameter(p.ParameterName, SqlDbType.Int) { Value = p.Value });
            }

            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                var uuid = NormalizarUuid(lector.GetString(0));
                // UUIDs that are empty after trimming are skipped.
                if (uuid.Length > 0)
                {
                    // The movement Guid from column 2 is kept only for the movement query; the
                    // policy query selects NULL there.
                    pares.Add(new UuidPolizaContable(alias, uuid, lector.GetInt32(1), movimiento, movimiento ? TextoONulo(lector, 2) : null));
                }
            }
        }

        return pares.ToList();
    }

    /// <summary>Normaliza un UUID para emparejarlo entre el XML y DALRIREN: recortado y en mayúsculas.</summary>
    public static string NormalizarUuid(string? uuid) => (uuid ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Las pólizas de los UUIDs dados en cada base, con el <c>Id</c> del frente. Se recorre base por base:
    /// la conexión es por alias. <paramref name="basesContables"/> se acota a bases reales y únicas: un
    /// duplicado daría la misma base y habría doble asociación.
    /// </summary>
    public async Task<IReadOnlyList<PolizaCfdiConId>> PolizasDeUuidsConIdAsync(
        IReadOnlyList<string> basesContables, IReadOnlyCollection<string> uuids, CancellationToken ct)
    {
        var bases = ValidarAlias(basesContables); // reales y únicas (ver xmldoc): duplicado o (default) darían doble asociación.
        var resultado = new List<PolizaCfdiConId>();
        if (uuids.Count == 0)
        {
            return resultado;
        }

        // Each base needs its own connection, so bases are processed one after another and each
        // connection is closed before the next base.
        foreach (var basePadre in bases)
        {
            await using var conexion = ConexionContable(_opciones, basePadre);
            await conexion.OpenAsync(ct);
            var pares = await LeerParesPorUuidsAsync(conexion, uuids, ct);
            // A base with no UUID matches skips the type and policy reads entirely.
            if (pares.Count == 0)
            {
                continue;
            }

            var tipos = await LeerTiposAsync(conexion, ct);
            var polizas = await LeerPolizasPorIdsAsync(conexion, pares.Select(p => p.IdPoliza).Distinct().ToList(), ct);
            // A pair whose policy id isn't among the policies read is dropped.
            foreach (var (uuid, idPoliza) in pares)
            {
                if (polizas.TryGetValue(idPoliza, out var p))
                {
                    resultado.Add(new PolizaCfdiConId(basePadre, idPoliza, new PolizaCfdi(uuid, p.Ejercicio, p.Periodo, NombreTipo(tipos, p.TipoPol), p.Folio, p.Fecha, p.Concepto)));
                }
            }
        }

        // Distinct al final (en memoria): un enlace puede repetirse.
        return resultado.Distinct().ToList();
    }

    /// <summary>Los movimientos completos de pólizas por su <c>Id</c> de frente (poliza + detalle).</summary>
    public async Task<IReadOnlyList<MovimientoContable>> MovimientosDePolizasAsync(
        string alias, IReadOnlyCollection<int> idsPoliza, CancellationToken ct)
    {
        ValidarAlias(alias);
        var resultado = new List<MovimientoContable>();
        if (idsPoliza.Count == 0)
        {
            // An empty id list returns without opening a connection.
            return resultado;
        }

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);
        // Types are read once for the whole call, before any batch reader opens.
        var tipos = await LeerTiposAsync(conexion, ct);

        // Ids are deduplicated and queried in batches, and each batch's rows are appended in
        // reading order.
        foreach (var lote in Particionar(idsPoliza.Distinct().ToList(), TamanoLote))
        {
            var (inPolizas, parametros) = ClausulaIn("p", lote, SqlDbType.Int, 0);
            await using var comando = new SqlCommand
            {
                Connection = conexion,
                CommandTimeout = TiempoCruce,
                CommandText =
                    "SELECT p.Id, p.Ejercicio, p.Periodo, p.TipoPol, p.Folio, p.Fecha, p.Concepto, p.Guid,\r\n" +
                    "       m.NumMovto, m.IdCuenta, m.TipoMovto, m.Importe, m.ImporteME, m.Referencia, m.Concepto, m.Fecha, m.Guid,\r\n" +
                    "       LTRIM(RTRIM(s.Codigo))\r\n" +
                    "FROM dbo.MovimientosPoliza m\r\n" +
                    "JOIN dbo.Polizas p ON p.Id = m.IdPoliza\r\n" +
                    "LEFT JOIN dbo.SegmentosNegocio s ON s.Id = m.IdSegNeg\r\n" +
                    $"WHERE p.Clase = 1 AND p.Id IN ({inPolizas})",
            };
            comando.Parameters.AddRange(parametros.ToArray());
            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                resultado.Add(MapearMovimiento(lector, alias, tipos));
            }
        }

        return resultado;
    }

    /// <summary>El catálogo de <c>TipoPol</c> del DALRIREN, ordenado por clave.</summary>
    public async Task<IReadOnlyList<TipoPolizaContable>> TiposPolizasAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);
        // The dictionary from LeerTiposAsync has no set order, so results are sorted by numeric
        // key to make the output stable.
        var tipos = await LeerTiposAsync(conexion, ct);
        return tipos.OrderBy(t => t.Key).Select(t => new TipoPolizaContable(alias, t.Key, t.Value)).ToList();
    }
}
