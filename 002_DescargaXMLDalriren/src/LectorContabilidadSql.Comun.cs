/*
 * Reads accounting figures from SQL Server databases chosen by alias: the signed per-period total
 * of movements posted to the '_CUADRE' account, policy counts per year and period, UUID-to-policy
 * pairs and the policies behind them. Long value lists are split with Particionar and turned into
 * parameterized IN lists by ClausulaIn, both handing off to LotesSql, and the lookup helpers reuse
 * a connection the caller has already opened. Pure helpers normalize supplier rows, build
 * single-attempt probe connection strings, sort SQL error numbers into SinPermiso or NoSeLee, and
 * choose how long an alias→GUID map stays valid. The company list comes from the general database,
 * filtered and sorted by name.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using DescargaXML.Core.Servicios;
using Microsoft.Data.SqlClient;

namespace DescargaXML.Dalriren;

public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    public async Task<IReadOnlyList<MovimientoCuadrePeriodo>> MovimientosCuadreAsync(
        string alias, int anio, CancellationToken ct)
    {
        ValidarAlias(alias);
        var resultado = new List<MovimientoCuadrePeriodo>();

        // Each call opens its own connection; the await using declarations dispose the reader,
        // then the command, then the connection when the method returns.
        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Movements with TipoMovto 0 add their Importe and any other type subtracts it, so 100 of
        // type 0 and 30 of type 1 in one period give 70. Only Clase 1 policies of the requested
        // year count, and the account code matches after trailing spaces are trimmed.
        await using var comando = new SqlCommand
        {
            Connection = conexion,
            CommandTimeout = TiempoCruce,
            CommandText = """
                SELECT p.Periodo, COUNT(*), SUM(CASE WHEN m.TipoMovto = 0 THEN m.Importe ELSE -m.Importe END)
                FROM dbo.MovimientosPoliza m
                JOIN dbo.Polizas p ON p.Id = m.IdPoliza
                JOIN dbo.Cuentas c ON c.Id = m.IdCuenta
                WHERE p.Clase = 1 AND p.Ejercicio = @anio AND RTRIM(c.Codigo) = '_CUADRE'
                GROUP BY p.Periodo
                ORDER BY p.Periodo
                """
        };
        comando.Parameters.Add(new SqlParameter("@anio", SqlDbType.Int) { Value = anio });
        await using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            resultado.Add(new MovimientoCuadrePeriodo(alias, anio, lector.GetInt32(0), lector.GetInt32(1), Monto(lector, 2)));
        }
        return resultado;
    }

    /// <summary>
    /// Conteo de pólizas (<c>Clase = 1</c>) por ejercicio y período, solo para los años que pide
    /// el llamador. Sin años no se consulta la base.
    /// </summary>
    public async Task<IReadOnlyList<ConteoPolizasPeriodo>> ConteoPolizasPorPeriodoAsync(
        string alias, IReadOnlyCollection<int> anios, CancellationToken ct)
    {
        ValidarAlias(alias);
        var resultado = new List<ConteoPolizasPeriodo>();
        // An empty year set returns at once, before any connection is opened or an IN list is
        // built.
        if (anios.Count == 0)
        {
            return resultado;
        }

        await using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Distinct gives each year a single parameter, so [2023, 2023, 2024] becomes two markers.
        var (marcadoresAnios, parametrosAnios) = ClausulaIn("y", anios.Distinct().ToList(), SqlDbType.Int, 0);

        await using var comando = new SqlCommand
        {
            Connection = conexion,
            CommandTimeout = TiempoCruce,
            CommandText = $"""
                SELECT p.Ejercicio, p.Periodo, COUNT(*)
                FROM dbo.Polizas p
                WHERE p.Clase = 1 AND p.Ejercicio IN ({marcadoresAnios})
                GROUP BY p.Ejercicio, p.Periodo
                ORDER BY p.Ejercicio, p.Periodo
                """
        };
        comando.Parameters.AddRange(parametrosAnios.ToArray());
        await using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            resultado.Add(new ConteoPolizasPeriodo(alias, lector.GetInt32(0), lector.GetInt32(1), lector.GetInt32(2)));
        }
        return resultado;
    }
    /// <summary>
    /// Blank or whitespace strings become null and the rest are trimmed. A null code becomes "",
    /// RFC and country are uppercased (" abc1 " → "ABC1"), and only tipoTercero 5 sets the flag.
    /// </summary>
    public static ProveedorContable MapearProveedor(
        string baseContable, string codigo, string? rfc, int tipoTercero,
        string? idFiscal, string? nombreExtranjero, string? pais, bool baja) =>
        new(baseContable, (codigo ?? "").Trim(), Limpio(rfc)?.ToUpperInvariant(), tipoTercero == 5,
            Limpio(idFiscal), Limpio(nombreExtranjero), Limpio(pais)?.ToUpperInvariant(), baja);

    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Diccionario Codigo → Nombre de los tipos de póliza; los códigos que no son enteros se omiten.
    /// </summary>
    private static async Task<Dictionary<int, string>> LeerTiposAsync(SqlConnection conexion, CancellationToken ct)
    {
        var tipos = new Dictionary<int, string>();
        await using var comandoTipos = new SqlCommand(ConsultaTipos, conexion)
        {
            CommandTimeout = 120
        };
        await using var lectorTipos = await comandoTipos.ExecuteReaderAsync(ct);
        while (await lectorTipos.ReadAsync(ct))
        {
            // Codigo puede venir como char(1) padded — el TipoPol que viene del lector es int.
            var codigo = lectorTipos.GetString(0);
            var nombre = lectorTipos.GetString(1).Trim();
            // Codes that do not parse as integers are skipped, so " 3" maps to 3 and "A" is
            // dropped. A repeated code keeps the name read last.
            if (int.TryParse(codigo.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                tipos[n] = nombre;
            }
        }
        return tipos;
    }

    private static async Task<HashSet<(string Uuid, int IdPoliza)>> LeerParesPorUuidsAsync(
        SqlConnection conexion, IReadOnlyCollection<string> uuids, CancellationToken ct)
    {
        // The set removes repeats, because the two UNION ALL branches can each return the same
        // UUID and policy pair.
        var pares = new HashSet<(string, int)>();
        foreach (var lote in Particionar(uuids, TamanoLote))
        {
            // Both IN clauses in the query use the same markers, so each parameter is added only
            // once.
            var (listaParametros, parametros) = ClausulaIn("u", lote, SqlDbType.NVarChar, 40);

            // The first branch matches associations attached to the policy itself. The second
            // matches associations attached to one of its movements and maps them back through
            // IdPoliza.
            await using var comando = new SqlCommand
            {
                Connection = conexion,
                CommandTimeout = 120,
                CommandText = $"""
                    SELECT DISTINCT a.UUID, p.Id
                    FROM dbo.AsocCFDIs a
                    JOIN dbo.Polizas p ON p.Guid = a.GuidRef
                    WHERE a.AppType = 'Contabilidad' AND a.UUID IN ({listaParametros})
                    UNION ALL
                    SELECT DISTINCT a.UUID, m.IdPoliza
                    FROM dbo.AsocCFDIs a
                    JOIN dbo.MovimientosPoliza m ON m.Guid = a.GuidRef
                    WHERE a.AppType = 'Contabilidad' AND a.UUID IN ({listaParametros})
                    """
            };
            comando.Parameters.AddRange(parametros.ToArray());
            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // UUIDs are trimmed and uppercased, so rows that differ only in case or padding
                // collapse into one pair.
                var uuid = lector.GetString(0).Trim().ToUpperInvariant();
                var idPoliza = lector.GetInt32(1);
                pares.Add((uuid, idPoliza));
            }
        }
        return pares;
    }

    private static async Task<Dictionary<int, (int Ejercicio, int Periodo, int TipoPol, int Folio, DateTime? Fecha, string? Concepto)>>
        LeerPolizasPorIdsAsync(SqlConnection conexion, IReadOnlyCollection<int> ids, CancellationToken ct)
    {
        var polizas = new Dictionary<int, (int Ejercicio, int Periodo, int TipoPol, int Folio, DateTime? Fecha, string? Concepto)>();
        foreach (var lote in Particionar(ids, TamanoLote))
        {
            // Ids are batched by TamanoLote, so each query carries at most that many parameters.
            var (listaParametros, parametros) = ClausulaIn("p", lote, SqlDbType.Int, 0);

            await using var comando = new SqlCommand
            {
                Connection = conexion,
                CommandTimeout = 120,
                CommandText = $"SELECT Id, Ejercicio, Periodo, TipoPol, Folio, Fecha, Concepto FROM dbo.Polizas WHERE Id IN ({listaParametros})"
            };
            comando.Parameters.AddRange(parametros.ToArray());
            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                var id = lector.GetInt32(0);
                var ejercicio = lector.GetInt32(1);
                var periodo = lector.GetInt32(2);
                var tipoPol = lector.GetInt32(3);
                var folio = lector.GetInt32(4);
                // Only Fecha and Concepto may be NULL. GetInt32 throws if any of the integer
                // columns comes back NULL.
                DateTime? fecha = lector.IsDBNull(5) ? null : lector.GetDateTime(5);
                var concepto = lector.IsDBNull(6) ? null : lector.GetString(6);

                // The indexer overwrites rather than throws when the same Id is read more than
                // once.
                polizas[id] = (ejercicio, periodo, tipoPol, folio, fecha, concepto);
            }
        }
        return polizas;
    }

    private static (string Marcadores, List<SqlParameter> Parametros) ClausulaIn<T>(
        string prefijo, IReadOnlyList<T> valores, SqlDbType tipo, int tamano = 0) =>
        LotesSql.ClausulaIn(prefijo, valores, tipo, tamano);

    /// <summary>
    /// Cadena para sondear una base: se arma con la plantilla y el nombre de la base, sin reintentos
    /// de conexión, para que cada prueba salga de un solo intento.
    /// </summary>
    public static string CadenaSondeo(string plantilla, string nombreBase) =>
        new SqlConnectionStringBuilder(string.Format(CultureInfo.InvariantCulture, plantilla, nombreBase))
            { ConnectRetryCount = 0 }.ConnectionString;
    /// <summary>
    /// Only 4060 and 18456 count here. EstadoPorErrores adds 229 on top of them.
    /// </summary>
    public static bool EsFallaDePermiso(IEnumerable<int> numerosDeError) =>
        numerosDeError.Any(numero => numero is 4060 or 18456);

    // 4060, 18456 y 229 cuentan como permiso denegado (SinPermiso); cualquier otro error queda como NoSeLee.
    public static EstadoIdentidadBase EstadoPorErrores(IEnumerable<int> numerosDeError)
    {
        // The sequence is materialized once because it is checked twice. [229] gives SinPermiso,
        // while [53] or an empty list gives NoSeLee.
        var numeros = numerosDeError.ToList();
        return EsFallaDePermiso(numeros) || numeros.Contains(229)
            ? EstadoIdentidadBase.SinPermiso
            : EstadoIdentidadBase.NoSeLee;
    }
    /// <summary>
    /// Vigencia del mapa alias→GUID según su último recorrido: diez minutos si no hubo fallas
    /// ajenas a permisos, un minuto si las hubo.
    /// </summary>
    public static TimeSpan VigenciaMapa(int fallasDePermiso, int fallasOtras) =>
        fallasOtras <= 0 ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(1);

    /// <summary>
    /// Splits the values into lists of at most tamano items each, using LotesSql.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Particionar<T>(IReadOnlyCollection<T> valores, int tamano) =>
        LotesSql.Particionar(valores, tamano);

    public async Task<IReadOnlyList<EmpresaContable>> ListarEmpresasContablesAsync(CancellationToken ct)
    {
        var resultado = new List<EmpresaContable>();

        // The company list is read from the connection string in ConexionGenerales. A SqlException
        // from opening or reading is rethrown as InvalidOperationException, and other exceptions
        // pass through unchanged.
        await using var conexionGenerales = new SqlConnection(_opciones.ConexionGenerales);
        try
        {
            await conexionGenerales.OpenAsync(ct);
            await using var comandoAlias = new SqlCommand(ConsultaAliasYNombre, conexionGenerales);
            await using var lectorAlias = await comandoAlias.ExecuteReaderAsync(ct);
            while (await lectorAlias.ReadAsync(ct))
            {
                // When the name column is NULL, the database name stands in for the company name.
                var nombre = lectorAlias.IsDBNull(0) ? lectorAlias.GetString(1) : lectorAlias.GetString(0).Trim();
                var baseDatos = lectorAlias.GetString(1);
                // Rows whose database name fails NombreBaseContable.EsValido are left out of the
                // list.
                if (!NombreBaseContable.EsValido(baseDatos)) continue;
                resultado.Add(new EmpresaContable(nombre, baseDatos));
            }
        }
        catch (SqlException ex)
        {
            throw new InvalidOperationException(
                "No se pudo leer GeneralesSQL.ListaEmpresas; revisa el permiso de lectura de la app.", ex);
        }

        // Sorting uses the default string comparer, which is culture-sensitive.
        return resultado.OrderBy(e => e.Nombre).ToList();
    }

    /// <summary>
    /// Maps each GUID to the list of aliases that share it, and separately keeps the aliases that
    /// could not be read.
    /// </summary>
    private sealed record MapaContable(
        IReadOnlyDictionary<string, List<string>> AliasPorGuid,
        IReadOnlyList<string> AliasFallidos);
}
