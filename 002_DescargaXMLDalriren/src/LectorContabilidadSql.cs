using System.Data;
using System.Globalization;

using DescargaXML.Core.Servicios;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DescargaXML.Dalriren;

/// <summary>
/// Lector de la contabilidad sobre SQL Server. La base contable de cada empresa no se configura a mano:
/// se detecta por su GuidDSL y el mapa resultante se cachea.
/// </summary>
public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    private const string ClaveCache = "contabilidad:mapa";

    public const int TamanoLote = 50;

    private const string ConsultaAlias = "SELECT AliasBDD FROM dbo.ListaEmpresas WHERE AliasBDD IS NOT NULL";
    private const string ConsultaAliasYNombre = "SELECT Nombre, AliasBDD FROM dbo.ListaEmpresas WHERE AliasBDD IS NOT NULL";
    private const string ConsultaExiste = "SELECT 1 FROM sys.databases WHERE name = @nombre";
    private const string ConsultaGuid = "SELECT TOP 1 GuidDSL FROM dbo.Parametros";
    private const string ConsultaIdentidad = "SELECT TOP 1 GuidDSL, RFC, RazonSocial FROM dbo.Parametros";
    /// <summary>
    /// An invoice can be linked through the entry header's Guid or through one of its movements'
    /// Guid. UNION ALL keeps repeats across the two branches, and the caller removes them.
    /// </summary>
    private const string ConsultaParesTodos =
        """
        SELECT DISTINCT a.UUID, p.Id
        FROM dbo.AsocCFDIs a
        JOIN dbo.Polizas p ON p.Guid = a.GuidRef
        WHERE a.AppType = 'Contabilidad'
        UNION ALL
        SELECT DISTINCT a.UUID, m.IdPoliza
        FROM dbo.AsocCFDIs a
        JOIN dbo.MovimientosPoliza m ON m.Guid = a.GuidRef
        WHERE a.AppType = 'Contabilidad'
        """;
    private const string ConsultaTodasPolizas = "SELECT Id, Ejercicio, Periodo, TipoPol, Folio, Fecha, Concepto FROM dbo.Polizas";
    private const string ConsultaTipos = "SELECT Codigo, Nombre FROM dbo.TiposPolizas";
    /// <summary>
    /// A supplier with no matching person comes back as not deregistered.
    /// </summary>
    private const string ConsultaProveedores =
        """
        SELECT pr.Codigo, pr.RFC, pr.TipoTercero, pr.IdFiscal, pr.NomExtranjero, pr.Pais, CAST(ISNULL(pe.EsBaja, 0) AS bit)
        FROM dbo.Proveedores pr
        LEFT JOIN dbo.Personas pe ON pe.Codigo = pr.CodigoPersona
        """;

    private readonly DalrirenOptions _opciones;
    private readonly IMemoryCache _cache;
    private readonly ILogger<LectorContabilidadSql> _logger;

    private const int TiempoCruce = 300;
    private const string ConsultaMascarilla = "SELECT TOP 1 Mascarilla, EstructCta FROM dbo.Parametros";
    private const string ConsultaEjercicios = "SELECT Id, Ejercicio FROM dbo.Ejercicios ORDER BY Ejercicio";
    /// <summary>
    /// The inner join drops affectable accounts with no grouper. ConsultaAfectablesSinAgrupador
    /// counts the active ones among them.
    /// </summary>
    private const string ConsultaCuentasCruce =
        """
        SELECT c.Id, c.Codigo, c.Nombre, c.Tipo, c.EsBaja, c.CtaEfectivo, c.IdMoneda, g.Codigo
        FROM dbo.Cuentas c
        JOIN dbo.AgrupadoresSAT g ON g.Id = c.IdAgrupadorSAT
        WHERE c.Afectable = 1
          AND (g.Codigo LIKE '102%' OR g.Codigo LIKE '105%' OR g.Codigo LIKE '201%'
               OR g.Codigo LIKE '202%' OR g.Codigo LIKE '205%' OR g.Codigo LIKE '206%')
        """;
    private const string ConsultaAfectablesSinAgrupador =
        """
        SELECT COUNT(*) FROM dbo.Cuentas c
        LEFT JOIN dbo.AgrupadoresSAT g ON g.Id = c.IdAgrupadorSAT
        WHERE c.Afectable = 1 AND ISNULL(c.EsBaja, 0) = 0 AND g.Id IS NULL
        """;
    /// <summary>
    /// Each account gets at most one cheque account: the active one with the lowest Id whose
    /// trimmed code matches. Accounts without a match are still returned, with nulls.
    /// </summary>
    private const string ConsultaCuentasBanco =
        """
        SELECT c.Id, c.Codigo, c.Nombre, g.Codigo, ch.Codigo, ch.Nombre, b.Nombre, mo.CodigoSAT, ch.Id, mo.Nombre
        FROM dbo.Cuentas c
        JOIN dbo.AgrupadoresSAT g ON g.Id = c.IdAgrupadorSAT
        OUTER APPLY (SELECT TOP 1 x.Id, x.Codigo, x.Nombre, x.IdBanco, x.CodigoMoneda
                     FROM dbo.CuentasCheques x
                     WHERE LTRIM(RTRIM(x.CodigoCuenta)) = LTRIM(RTRIM(c.Codigo)) AND ISNULL(x.EsBaja, 0) = 0
                     ORDER BY x.Id) ch
        LEFT JOIN dbo.Bancos b ON b.Id = ch.IdBanco
        OUTER APPLY (SELECT TOP 1 m.CodigoSAT, m.Nombre
                     FROM dbo.Monedas m
                     WHERE LTRIM(RTRIM(m.Codigo)) = LTRIM(RTRIM(ch.CodigoMoneda))
                     ORDER BY m.Id) mo
        WHERE c.Afectable = 1 AND ISNULL(c.EsBaja, 0) = 0
          AND (g.Codigo LIKE '101%' OR g.Codigo LIKE '102%')
        ORDER BY c.Codigo
        """;
    /// <summary>
    /// Takes the latest row (highest Id) per cheque account from each table separately, so one
    /// account can return both an EG row and a CH row.
    /// </summary>
    private const string ConsultaDocumentosBancarios =
        """
        SELECT x.Tipo, x.IdCuentaCheques, x.IdDocumentoDe, x.TipoDocumento, x.Origen
        FROM (
            SELECT 'EG' AS Tipo, e.IdCuentaCheques, e.IdDocumentoDe, e.TipoDocumento, e.Origen,
                   ROW_NUMBER() OVER (PARTITION BY e.IdCuentaCheques ORDER BY e.Id DESC) AS rn
            FROM dbo.Egresos e
            WHERE e.IdCuentaCheques IS NOT NULL
            UNION ALL
            SELECT 'CH', c.IdCuentaCheques, c.IdDocumentoDe, c.TipoDocumento, c.Origen,
                   ROW_NUMBER() OVER (PARTITION BY c.IdCuentaCheques ORDER BY c.Id DESC)
            FROM dbo.Cheques c
            WHERE c.IdCuentaCheques IS NOT NULL
        ) x
        WHERE x.rn = 1
        """;
    private const string ConsultaSegmentosNegocio =
        """
        SELECT s.Id, s.Codigo, s.Nombre
        FROM dbo.SegmentosNegocio s
        ORDER BY s.Id
        """;
    private const string ConsultaPersonasPadron =
        """
        SELECT p.Id, p.Codigo, p.RFC, p.EsCliente, p.EsProveedor, p.EsBaja
        FROM dbo.Personas p
        """;
    private const string ConsultaClientesPadron =
        """
        SELECT c.CodigoPersona, pe.RFC, c.CodigoCuenta
        FROM dbo.Clientes c
        LEFT JOIN dbo.Personas pe ON pe.Codigo = c.CodigoPersona
        """;
    private const string ConsultaProveedoresPadron =
        """
        SELECT pr.CodigoPersona, pe.RFC, pr.CodigoCuenta, pr.TipoOperacion, pr.TipoTercero
        FROM dbo.Proveedores pr
        LEFT JOIN dbo.Personas pe ON pe.Codigo = pr.CodigoPersona
        """;
    /// <summary>
    /// An IdSegNeg or IdRubro of 0 means none. The parent account is the one with the lowest
    /// IdCtaSup.
    /// </summary>
    private const string ConsultaCuentasCompletas =
        """
        SELECT c.Id, c.Codigo, c.Nombre, c.Tipo, c.CtaMayor, c.Afectable, c.EsBaja, g.Codigo, a.IdCtaSup, mo.CodigoSAT, c.SegNegMovtos,
               c.FechaRegistro, c.CtaEfectivo, c.DigAgrup, c.Consume, c.SistOrigen, mo.Codigo, LTRIM(RTRIM(sn.Codigo)), LTRIM(RTRIM(r.Codigo))
        FROM dbo.Cuentas c
        LEFT JOIN dbo.AgrupadoresSAT g ON g.Id = c.IdAgrupadorSAT
        LEFT JOIN dbo.Monedas mo ON mo.Id = c.IdMoneda
        LEFT JOIN dbo.SegmentosNegocio sn ON sn.Id = c.IdSegNeg AND c.IdSegNeg <> 0
        LEFT JOIN dbo.RubrosNIF r ON r.Id = c.IdRubro AND c.IdRubro <> 0
        OUTER APPLY (SELECT TOP 1 x.IdCtaSup FROM dbo.Asociaciones x
                     WHERE x.IdSubCtade = c.Id AND x.TipoRel = 1 ORDER BY x.IdCtaSup) a
        """;
    public const string FiltroMovimientos = "p.Clase = 1 AND m.IdCuenta = @cuenta AND p.Periodo <= 13 AND (p.Ejercicio * 100 + p.Periodo) BETWEEN @desde AND @hasta";

    public LectorContabilidadSql(
        IOptions<DalrirenOptions> opciones,
        IMemoryCache cache,
        ILogger<LectorContabilidadSql> logger)
    {
        _opciones = opciones.Value;
        _cache = cache;
        _logger = logger;
    }

#if false // repetición de ObtenerMapaAsync (LectorContabilidadSql.Mapa.cs), que es la que se usa
    /// <summary>Mapa GuidDSL → alias, sondeado una vez y reutilizado por todos los lectores de la contabilidad.</summary>
    private async Task<MapaContable> MapaAsync(CancellationToken ct)
        => await _cache.GetOrCreateAsync(ClaveCache, async entrada =>
        {
            // The whole map expires after five minutes, so new company bases show up only after
            // that.
            entrada.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5);
            var mapa = new Dictionary<string, List<string>>();
            using var conexionMaster = CrearMaster();
            await conexionMaster.OpenAsync(ct);

            var aliases = await LeerAliasAsync(conexionMaster, ct);
            var fallidos = new List<string>();
            // Alias matching ignores case, so configured names need not match the stored case.
            var probables = _opciones.AliasVinculacionProbables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var alias in aliases)
            {
                if (!probables.Contains(alias))
                {
                    continue;
                }
                await LeerNombreGuidAliasAsync(conexionMaster, alias, mapa, fallidos, ct);
            }

            var completo = false;
            // A full scan runs only when no probable aliases are configured or none of them
            // resolved. The loop skips aliases the first pass already read.
            if (probables.Count == 0 || mapa.Count == 0)
            {
                foreach (var alias in aliases)
                {
                    if (probables.Contains(alias))
                    {
                        continue;
                    }
                    await LeerNombreGuidAliasAsync(conexionMaster, alias, mapa, fallidos, ct);
                }
                completo = true;
            }

            _logger.LogInformation(
                "Mapa contable: {Empresas} empresas con su base ({Fallidos} aliases sin legibilidad); modo {Modo}.",
                aliases.Count, fallidos.Count, completo ? "completo" : "probables");

            return new MapaContable(mapa, fallidos);
        }) ?? new MapaContable(new Dictionary<string, List<string>>(), Array.Empty<string>());
#endif

    private async Task<List<string>?> AliasPorSondeoCompletoAsync(Guid guid, CancellationToken ct)
    {
        var mapa = await ObtenerMapaAsync(ct);
        // Lookup key is the hyphenated lowercase form. For example,
        // 3F2504E0-4F89-11D3-9A0C-0305E82C3301 becomes 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
        var clave = guid.ToString("D").ToLowerInvariant();
        if (mapa.AliasPorGuid.TryGetValue(clave, out var aliases))
        {
            return aliases;
        }
        // A miss while some bases could not be read may be a permissions problem rather than an
        // unknown company, so it is reported instead of returning null.
        if (mapa.AliasFallidos.Count > 0)
        {
            throw new InvalidOperationException(
                $"No se pudo leer la base contable {string.Join(", ", mapa.AliasFallidos)}; revisa el permiso de lectura de la app.");
        }
        // Null means every base was read and none carries this GuidDSL.
        return null;
    }

    public async Task<IReadOnlyList<string>> DetectarBasesAsync(string guidEmpresaDalriren, CancellationToken ct)
    {
        if (!Guid.TryParse(guidEmpresaDalriren, out var guid))
        {
            throw new ArgumentException($"GuidEmpresaDalriren inválido: '{guidEmpresaDalriren}'.", nameof(guidEmpresaDalriren));
        }
        return await AliasPorSondeoCompletoAsync(guid, ct);
    }

    /// <summary>
    /// Every alias is checked before any connection is opened, since each one is formatted into a
    /// connection string.
    /// </summary>
    private static IReadOnlyList<string> ValidarAlias(IReadOnlyList<string> basesContables)
    {
        foreach (var alias in basesContables)
        {
            if (!NombreBaseContable.EsValido(alias))
            {
                throw new ArgumentException($"Nombre de base contable inválido: '{alias}'.", nameof(basesContables));
            }
        }
        return basesContables;
    }

    private static string ValidarAlias(string alias)
    {
        if (!NombreBaseContable.EsValido(alias))
        {
            throw new ArgumentException($"Nombre de base contable inválido: '{alias}'.", nameof(alias));
        }
        return alias;
    }

    public async Task<IReadOnlyList<PolizaCfdi>> PolizasAsync(IReadOnlyList<string> basesContables, CancellationToken ct)
    {
        var aliases = ValidarAlias(basesContables);
        var resultado = new List<PolizaCfdi>();

        foreach (var alias in aliases)
        {
            // The template is expected to take the alias as placeholder {0}.
            var cadena = string.Format(CultureInfo.InvariantCulture, _opciones.PlantillaConexionContabilidad, alias);
            await using var conexion = new SqlConnection(cadena);
            await conexion.OpenAsync(ct);

            var tipos = await LeerTiposAsync(conexion, ct);

            // Keyed by Id. A repeated Id keeps the last row read.
            var polizas = new Dictionary<int, (int Ejercicio, int Periodo, int Tipo, int Folio, DateTime? Fecha, string? Concepto)>();
            await using (var comandoPolizas = new SqlCommand(ConsultaTodasPolizas, conexion) { CommandTimeout = 120 })
            await using (var lectorPolizas = await comandoPolizas.ExecuteReaderAsync(ct))
            {
                while (await lectorPolizas.ReadAsync(ct))
                {
                    var id = lectorPolizas.GetInt32(0);
                    var ejercicio = lectorPolizas.GetInt32(1);
                    var periodo = lectorPolizas.GetInt32(2);
                    var tipo = lectorPolizas.GetInt32(3);
                    var folio = lectorPolizas.GetInt32(4);
                    DateTime? fecha = lectorPolizas.IsDBNull(5) ? null : lectorPolizas.GetDateTime(5);
                    string? concepto = lectorPolizas.IsDBNull(6) ? null : lectorPolizas.GetString(6);
                    polizas[id] = (ejercicio, periodo, tipo, folio, fecha, concepto);
                }
            }

            // The set drops the repeats that UNION ALL lets through.
            var pares = new HashSet<(string Uuid, int IdPoliza)>();
            await using (var comandoPolizas = new SqlCommand(ConsultaParesTodos, conexion) { CommandTimeout = 120 })
            await using (var lectorPolizas = await comandoPolizas.ExecuteReaderAsync(ct))
            {
                while (await lectorPolizas.ReadAsync(ct))
                {
                    // Normalized so the same invoice from both branches collapses into one pair.
                    // For example, " ab12 " becomes "AB12".
                    var uuid = lectorPolizas.GetString(0).Trim().ToUpperInvariant();
                    var idPoliza = lectorPolizas.GetInt32(1);
                    pares.Add((uuid, idPoliza));
                }
            }

            foreach (var (uuid, idPoliza) in pares)
            {
                // Links whose entry is not in dbo.Polizas are dropped.
                if (!polizas.TryGetValue(idPoliza, out var poliza))
                {
                    continue;
                }
                // An unknown type code falls back to its number, such as 3 becoming "3".
                var etiquetaTipo = tipos.TryGetValue(poliza.Tipo, out var nombre)
                    ? nombre
                    : poliza.Tipo.ToString(CultureInfo.InvariantCulture);
                resultado.Add(new PolizaCfdi(uuid, poliza.Ejercicio, poliza.Periodo, etiquetaTipo, poliza.Folio, poliza.Fecha, poliza.Concepto));
            }
        }

        // Distinct relies on PolizaCfdi equality to merge identical rows coming from different
        // bases.
        return resultado.Distinct().ToList();
    }

    public async Task<IReadOnlyList<PolizaCfdi>> PolizasDeUuidsAsync(
        IReadOnlyList<string> basesContables,
        IReadOnlyCollection<string> uuids,
        CancellationToken ct)
    {
        var aliases = ValidarAlias(basesContables);
        // Aliases are validated even when there is nothing to look up. An empty UUID list opens no
        // connection.
        if (uuids.Count == 0)
        {
            return Array.Empty<PolizaCfdi>();
        }

        var resultado = new List<PolizaCfdi>();
        foreach (var alias in aliases)
        {
            var cadena = string.Format(CultureInfo.InvariantCulture, _opciones.PlantillaConexionContabilidad, alias);
            await using var conexion = new SqlConnection(cadena);
            await conexion.OpenAsync(ct);

            var pares = await LeerParesPorUuidsAsync(conexion, uuids, ct);
            // Bases without matches skip the type and entry reads.
            if (pares.Count == 0)
            {
                continue;
            }

            var tipos = await LeerTiposAsync(conexion, ct);
            var idsPoliza = pares.Select(p => p.IdPoliza).Distinct().ToList();
            var polizas = await LeerPolizasPorIdsAsync(conexion, idsPoliza, ct);

            foreach (var (uuid, idPoliza) in pares)
            {
                if (!polizas.TryGetValue(idPoliza, out var poliza))
                {
                    continue;
                }
                var etiquetaTipo = tipos.TryGetValue(poliza.TipoPol, out var nombre)
                    ? nombre
                    : poliza.TipoPol.ToString(CultureInfo.InvariantCulture);
                resultado.Add(new PolizaCfdi(uuid, poliza.Ejercicio, poliza.Periodo, etiquetaTipo, poliza.Folio, poliza.Fecha, poliza.Concepto));
            }
        }

        return resultado.Distinct().ToList();
    }

    public async Task<IReadOnlyList<ProveedorContable>> ProveedoresAsync(IReadOnlyList<string> basesContables, CancellationToken ct)
    {
        var aliases = ValidarAlias(basesContables);
        // The key follows the given alias order, so the same bases in another order make a
        // separate cache entry.
        return await _cache.GetOrCreateAsync<IReadOnlyList<ProveedorContable>>(
            "contabilidad:proveedores:" + string.Join(",", aliases),
            async entrada =>
            {
                entrada.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5);
                var lista = new List<ProveedorContable>();
                foreach (var alias in aliases)
                {
                    var cadena = string.Format(CultureInfo.InvariantCulture, _opciones.PlantillaConexionContabilidad, alias);
                    await using var conexion = new SqlConnection(cadena);
                    await conexion.OpenAsync(ct);

                    await using var comando = new SqlCommand(ConsultaProveedores, conexion) { CommandTimeout = 60 };
                    await using var lector = await comando.ExecuteReaderAsync(ct);

                    string? Texto(int i) => lector.IsDBNull(i) ? null : lector.GetString(i);

                    while (await lector.ReadAsync(ct))
                    {
                        lista.Add(MapearProveedor(
                            alias,
                            Texto(0),
                            Texto(1),
                            lector.IsDBNull(2) ? 0 : lector.GetInt32(2),
                            Texto(3),
                            Texto(4),
                            Texto(5),
                            !lector.IsDBNull(6) && lector.GetBoolean(6)));
                    }
                }
                return lista;
            });
    }

    private static SqlConnection ConexionContable(DalrirenOptions opciones, string alias)
        => new(string.Format(CultureInfo.InvariantCulture, opciones.PlantillaConexionContabilidad, alias));

    private static string? TextoONulo(SqlDataReader lector, int i) => lector.IsDBNull(i) ? null : lector.GetString(i);

    /// <summary>
    /// Null counts as 0. The value is rounded to 4 decimals with midpoint-to-even, so 0.00005
    /// becomes 0.0000 and 0.00015 becomes 0.0002.
    /// </summary>
    private static decimal Monto(SqlDataReader lector, int i)
        => lector.IsDBNull(i) ? 0m : Math.Round(Convert.ToDecimal(lector.GetValue(i), CultureInfo.InvariantCulture), 4);

    /// <summary>
    /// Cláusula y parámetros para sacar las pólizas de varios periodos en UNA sola consulta:
    /// agrupa por ejercicio un <c>IN</c> con los periodos y une los bloques con <c>OR</c>.
    /// </summary>
    public static (string Clausula, List<SqlParameter> Parametros) ClausulaPeriodos(
        string prefijo, IReadOnlyCollection<PeriodoContable> periodos)
    {
        // An empty list would yield an empty clause, so at least one period is required.
        if (periodos.Count == 0)
        {
            throw new ArgumentException("Se necesita al menos un periodo.", nameof(periodos));
        }
        var bloques = new List<string>();
        var parametros = new List<SqlParameter>();
        var i = 0;
        // Years go in ascending order, and parameter names follow group order. Periods 2024/1,
        // 2024/2 and 2025/12 with prefix "p." give (p.Ejercicio = @e0 AND p.Periodo IN
        // (@q0_0,@q0_1)) OR (p.Ejercicio = @e1 AND p.Periodo IN (@q1_0)).
        foreach (var grupo in periodos.GroupBy(x => x.Anio).OrderBy(g => g.Key))
        {
            var pe = $"@e{i}";
            parametros.Add(new SqlParameter(pe, SqlDbType.Int) { Value = grupo.Key });
            var ps = new List<string>();
            var j = 0;
            foreach (var mes in grupo.Select(x => x.Periodo).Distinct().OrderBy(x => x))
            {
                var pm = $"@q{i}_{j++}";
                parametros.Add(new SqlParameter(pm, SqlDbType.Int) { Value = mes });
                ps.Add(pm);
            }
            // The prefix is inserted as is, so it must include its trailing dot.
            bloques.Add($"({prefijo}Ejercicio = {pe} AND {prefijo}Periodo IN ({string.Join(",", ps)}))");
            i++;
        }
        // The OR chain is not wrapped in parentheses. Callers combining it with AND must add them.
        return (string.Join(" OR ", bloques), parametros);
    }
}
