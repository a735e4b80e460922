/*
 * Reads bank accounts, sample bank documents, business segments, the party register, the full
 * chart of accounts and cut-off balances from the accounting database that an alias selects. Each
 * result row is mapped by column position into a result record. Every public read method validates
 * the alias first, opens its own connection through ConexionContable and disposes it on return.
 * The methods that run several queries reuse that one connection and dispose each command and
 * reader before starting the next. The static mapping and parsing helpers normalize codes and RFCs
 * and are public, so they can be called without a database.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Dalriren;

/// <summary>
/// Lector de los datos contables de DALRIREN. Es de solo lectura: no ejecuta
/// ninguna sentencia de escritura.
/// </summary>
public sealed partial class LectorContabilidadSql : ILectorContabilidad
{
    public async Task<IReadOnlyList<CuentaBancoContable>> CuentasBancoAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        var cuentas = new List<CuentaBancoContable>();

        using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);
        using var comando = new SqlCommand(ConsultaCuentasBanco, conexion) { CommandTimeout = TiempoCruce };

        using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            // Columns are read by position, so ConsultaCuentasBanco must return them in this
            // order. Columns 1 and 2 become trimmed empty strings when NULL, while columns 3 to 9
            // stay nullable.
            cuentas.Add(new CuentaBancoContable(
                alias,
                lector.GetInt32(0),
                (TextoONulo(lector, 1) ?? "").Trim(),
                (TextoONulo(lector, 2) ?? "").Trim(),
                Limpio(TextoONulo(lector, 3)),
                Limpio(TextoONulo(lector, 4)),
                Limpio(TextoONulo(lector, 5)),
                Limpio(TextoONulo(lector, 6)),
                Limpio(TextoONulo(lector, 7)),
                lector.IsDBNull(8) ? null : lector.GetInt32(8),
                Limpio(TextoONulo(lector, 9))));
        }
        return cuentas;
    }

    public async Task<IReadOnlyList<DocumentoBancarioMuestra>> DocumentosBancariosAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        var documentos = new List<DocumentoBancarioMuestra>();

        using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);
        using var comando = new SqlCommand(ConsultaDocumentosBancarios, conexion) { CommandTimeout = TiempoCruce };

        using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            // Column 3 is read as an object and rendered as invariant-culture text, so it yields a
            // string whatever its SQL type. Columns 0, 1, 2 and 4 are read with typed getters and
            // must not be NULL.
            documentos.Add(new DocumentoBancarioMuestra(
                alias,
                lector.GetString(0),
                Numero(1),
                Numero(2),
                Convert.ToString(lector.GetValue(3), CultureInfo.InvariantCulture) ?? "",
                Numero(4)));
        }
        return documentos;

        // Local helper that captures the open reader; it is only valid inside the read loop above.
        int Numero(int i) => lector.GetInt32(i);
    }

    public async Task<IReadOnlyList<SegmentoNegocioContable>> SegmentosNegocioAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        var segmentos = new List<SegmentoNegocioContable>();

        using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);
        using var comando = new SqlCommand(ConsultaSegmentosNegocio, conexion) { CommandTimeout = TiempoCruce };

        using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            segmentos.Add(new SegmentoNegocioContable(
                alias,
                lector.GetInt32(0),
                (TextoONulo(lector, 1) ?? "").Trim(),
                (TextoONulo(lector, 2) ?? "").Trim()));
        }
        return segmentos;
    }

    /// <summary>
    /// Runs three queries one after another on a single connection. Each reader sits in its own
    /// using block and is closed before the next command runs, since a connection without multiple
    /// active result sets allows only one open reader at a time.
    /// </summary>
    public async Task<PadronContable> PadronContableAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        var personas = new List<PersonaPadron>();
        using (var comando = new SqlCommand(ConsultaPersonasPadron, conexion) { CommandTimeout = TiempoCruce })
        {
            using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // Booleano reads NULL flags as false, so a person with no client or supplier mark
                // counts as neither.
                personas.Add(MapearPersona(alias, lector.GetInt32(0), TextoONulo(lector, 1), TextoONulo(lector, 2),
                    Booleano(lector, 3), Booleano(lector, 4), Booleano(lector, 5)));
            }
        }

        var clientes = new List<ClientePadron>();
        using (var comando = new SqlCommand(ConsultaClientesPadron, conexion) { CommandTimeout = TiempoCruce })
        {
            using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
                clientes.Add(MapearClientePadron(alias, TextoONulo(lector, 0), TextoONulo(lector, 1), TextoONulo(lector, 2)));
        }

        var proveedores = new List<ProveedorPadron>();
        using (var comando = new SqlCommand(ConsultaProveedoresPadron, conexion) { CommandTimeout = TiempoCruce })
        {
            using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
                proveedores.Add(MapearProveedorPadron(alias, TextoONulo(lector, 0), TextoONulo(lector, 1),
                    TextoONulo(lector, 2), lector.IsDBNull(3) ? null : lector.GetInt32(3),
                    lector.IsDBNull(4) ? null : lector.GetInt32(4)));
        }

        return new PadronContable(alias, personas, clientes, proveedores);
    }

    /// <summary>RFC y código normalizados; el código nunca se trata como número.</summary>
    public static PersonaPadron MapearPersona(string baseContable, int id, string? codigo, string? rfc,
        bool esCliente, bool esProveedor, bool baja) =>
        new(baseContable, id, (codigo ?? "").Trim(), Limpio(rfc)?.ToUpperInvariant(),
            esCliente, esProveedor, baja);

    /// <summary>
    /// Unlike MapearPersona, the person code keeps the result of Limpio, so no empty string is put
    /// in place of a missing code. The RFC is upper-cased with the invariant culture so that
    /// comparisons do not depend on case.
    /// </summary>
    public static ClientePadron MapearClientePadron(string baseContable, string? codigoPersona,
        string? rfc, string? codigoCuenta) =>
        new(baseContable, Limpio(codigoPersona), Limpio(rfc)?.ToUpperInvariant(), Limpio(codigoCuenta));

    /// <summary>
    /// Same normalization as MapearClientePadron; the operation and third-party types pass through
    /// unchanged, and NULL stays null.
    /// </summary>
    public static ProveedorPadron MapearProveedorPadron(string baseContable, string? codigoPersona,
        string? rfc, string? codigoCuenta, int? tipoOperacion, int? tipoTercero) =>
        new(baseContable, Limpio(codigoPersona), Limpio(rfc)?.ToUpperInvariant(), Limpio(codigoCuenta),
            tipoOperacion, tipoTercero);

    /// <summary>CodMoneda numérico; en DALRIREN viene como texto y puede no ser un entero.</summary>
    public static int? ParseCodigoMoneda(string? codigo) =>
        int.TryParse(Limpio(codigo), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor) ? valor : null;

    /// <summary>
    /// Treats NULL as false, for bit columns that allow nulls.
    /// </summary>
    private static bool Booleano(SqlDataReader lector, int i) => !lector.IsDBNull(i) && lector.GetBoolean(i);
    /// <summary>
    /// Keeps NULL as null rather than turning it into zero.
    /// </summary>
    private static int? Entero(SqlDataReader lector, int i) => lector.IsDBNull(i) ? null : lector.GetInt32(i);

    /// <summary>
    /// Builds the list of 14 amount columns. For example, prefix "s." gives "s.Importes1,
    /// s.Importes2, … s.Importes14". The count must match the 14 values that LeerImportes reads.
    /// </summary>
    private static string ColumnasImportes(string prefijo) =>
        string.Join(", ", Enumerable.Range(1, 14).Select(i => $"{prefijo}Importes{i}"));

    /// <summary>
    /// Reads 14 consecutive columns starting at primera. With primera = 4 it reads columns 4 to 17,
    /// which are the Importes columns that follow SaldoIni at column 3 in both balance queries.
    /// </summary>
    private static decimal[] LeerImportes(SqlDataReader lector, int primera)
    {
        var saldos = new decimal[14];
        for (var i = 0; i < 14; i++) saldos[i] = Monto(lector, primera + i);
        return saldos;
    }

    public async Task<CatalogoContableCompleto> CatalogoCompletoAsync(string alias, CancellationToken ct)
    {
        ValidarAlias(alias);
        using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // Both values stay null when the mask query returns no rows. Only the first row is used.
        string? mascarilla = null, estruct = null;
        using (var comando = new SqlCommand(ConsultaMascarilla, conexion) { CommandTimeout = TiempoCruce })
        using (var lector = await comando.ExecuteReaderAsync(ct))
        {
            if (await lector.ReadAsync(ct))
            {
                mascarilla = Limpio(TextoONulo(lector, 0));
                estruct = Limpio(TextoONulo(lector, 1));
            }
        }

        var ejercicios = new List<EjercicioContable>();
        using (var comando = new SqlCommand(ConsultaEjercicios, conexion) { CommandTimeout = TiempoCruce })
        using (var lector = await comando.ExecuteReaderAsync(ct))
            while (await lector.ReadAsync(ct))
                ejercicios.Add(new EjercicioContable(alias, lector.GetInt32(0), lector.GetInt32(1)));

        var cuentas = new List<CuentaCatalogoContable>();
        using (var comando = new SqlCommand(ConsultaCuentasCompletas, conexion) { CommandTimeout = TiempoCruce })
        using (var lector = await comando.ExecuteReaderAsync(ct))
        {
            while (await lector.ReadAsync(ct))
            {
                // Columns 4, 5, 6 and 10 go through Convert rather than typed getters, so any
                // convertible SQL type is accepted. A NULL in column 4 becomes 0, and NULL flags
                // become false. Column 16 holds the currency code as text and becomes null when it
                // is not an integer.
                cuentas.Add(new CuentaCatalogoContable(
                    alias,
                    lector.GetInt32(0),
                    (TextoONulo(lector, 1) ?? "").Trim(),
                    (TextoONulo(lector, 2) ?? "").Trim(),
                    (TextoONulo(lector, 3) ?? "").Trim(),
                    lector.IsDBNull(4) ? 0 : Convert.ToInt32(lector.GetValue(4), CultureInfo.InvariantCulture),
                    !lector.IsDBNull(5) && Convert.ToBoolean(lector.GetValue(5), CultureInfo.InvariantCulture),
                    !lector.IsDBNull(6) && Convert.ToBoolean(lector.GetValue(6), CultureInfo.InvariantCulture),
                    Limpio(TextoONulo(lector, 7)),
                    lector.IsDBNull(8) ? null : lector.GetInt32(8),
                    Limpio(TextoONulo(lector, 9)),
                    !lector.IsDBNull(10) && Convert.ToBoolean(lector.GetValue(10), CultureInfo.InvariantCulture),
                    lector.IsDBNull(11) ? null : lector.GetDateTime(11),
                    Booleano(lector, 12),
                    Entero(lector, 13),
                    Entero(lector, 14),
                    Entero(lector, 15),
                    ParseCodigoMoneda(TextoONulo(lector, 16)),
                    Limpio(TextoONulo(lector, 17)),
                    Limpio(TextoONulo(lector, 18))));
            }
        }

        return new CatalogoContableCompleto(alias, mascarilla, estruct, ejercicios, cuentas);
    }

    /// <summary>
    /// Saldos al corte con arrastre: por cuenta se toma el saldo (Tipo 1) del
    /// ejercicio más reciente que no sea posterior al año pedido.
    /// </summary>
    public static string ConsultaSaldosConArrastre(string filtroCuentas) =>
        $"WITH u AS (\r\n" +
        $"    SELECT s.IdCuenta, s.Ejercicio, e.Ejercicio AS Anio, s.SaldoIni, {ColumnasImportes("s.")},\r\n" +
        $"           ROW_NUMBER() OVER (PARTITION BY s.IdCuenta ORDER BY e.Ejercicio DESC) AS rn\r\n" +
        $"    FROM dbo.SaldosCuentas s\r\n" +
        $"    JOIN dbo.Ejercicios e ON e.Id = s.Ejercicio\r\n" +
        $"    WHERE s.Tipo = 1 AND e.Ejercicio <= @anio{filtroCuentas}\r\n" +
        $")\r\n" +
        $"SELECT IdCuenta, Ejercicio, Anio, SaldoIni, {ColumnasImportes("")}\r\n" +
        $"FROM u WHERE rn = 1";

    /// <summary>
    /// Returns two lists. The first has each account's Tipo 1 balance from the latest exercise that
    /// is not after anio. The second has the Tipo 2 and Tipo 3 rows for each year in
    /// aniosCargosYAbonos. A null idsCuenta means all accounts.
    /// </summary>
    public async Task<SaldosAlCorteContable> SaldosAlCorteAsync(
        string alias, IReadOnlyCollection<int>? idsCuenta, int anio,
        IReadOnlyCollection<int> aniosCargosYAbonos, CancellationToken ct)
    {
        ValidarAlias(alias);
        var saldos = new List<SaldoAlCorteContable>();
        var flujos = new List<SaldoCuentaContable>();
        // An empty id list returns an empty result without opening a connection. This differs from
        // null, which reads every account.
        if (idsCuenta is not null && idsCuenta.Count == 0)
            return new SaldosAlCorteContable(saldos, flujos);

        using var conexion = ConexionContable(_opciones, alias);
        await conexion.OpenAsync(ct);

        // With no ids, a single null batch makes each loop below run once without an account
        // filter. Otherwise duplicate ids are removed before splitting into batches of TamanoLote.
        var lotes = idsCuenta is null
            ? new List<IReadOnlyList<int>?> { null }
            : Particionar(idsCuenta.Distinct().ToList(), TamanoLote)
                .Select(l => (IReadOnlyList<int>?)l).ToList();

        foreach (var lote in lotes)
        {
            var filtro = "";
            // New parameter objects are built for each batch, because a SqlParameter cannot be
            // added to the collection of a second command.
            var parametros = new List<SqlParameter> { new("@anio", SqlDbType.Int) { Value = anio } };
            if (lote is not null)
            {
                var (marcadores, parametrosLote) = ClausulaIn("c", lote, SqlDbType.Int);
                // The filter begins with AND because it is appended to the WHERE inside the CTE.
                // It therefore limits rows before ROW_NUMBER ranks each account's exercises.
                filtro = " AND s.IdCuenta IN (" + marcadores + ")";
                parametros.AddRange(parametrosLote);
            }

            using (var comando = new SqlCommand { Connection = conexion, CommandTimeout = TiempoCruce,
                CommandText = ConsultaSaldosConArrastre(filtro) })
            {
                comando.Parameters.AddRange(parametros.ToArray());
                using var lector = await comando.ExecuteReaderAsync(ct);
                while (await lector.ReadAsync(ct))
                {
                    var ejercicioSaldo = lector.GetInt32(2);
                    // Column 1 is the exercise id and column 2 its year. The flag marks a
                    // carried-forward balance. For example, with anio 2024 and a latest Tipo 1 row
                    // for 2022, the year is 2022 and the flag is true.
                    saldos.Add(new SaldoAlCorteContable(alias, lector.GetInt32(0), lector.GetInt32(1), ejercicioSaldo,
                        ejercicioSaldo != anio, Monto(lector, 3), LeerImportes(lector, 4)));
                }
            }
        }

        // Duplicate years are dropped. With no years the second query never runs and the flow list
        // stays empty.
        var aniosUnicos = aniosCargosYAbonos.Distinct().ToList();
        if (aniosUnicos.Count > 0)
        {
            foreach (var lote in lotes)
            {
                var filtroMf = "";
                // The year markers are rebuilt for every batch for the same reason as above. They
                // use prefix "y" and the account markers use "c", so the two IN lists get separate
                // prefixes.
                var (marcadoresAnios, parametrosAnios) = ClausulaIn("y", aniosUnicos, SqlDbType.Int);
                var parametrosMf = new List<SqlParameter>(parametrosAnios);
                if (lote is not null)
                {
                    var (marcadores, parametrosLote) = ClausulaIn("c", lote, SqlDbType.Int);
                    filtroMf = " AND s.IdCuenta IN (" + marcadores + ")";
                    parametrosMf.AddRange(parametrosLote);
                }
                using (var comando = new SqlCommand { Connection = conexion, CommandTimeout = TiempoCruce,
                    CommandText = $"SELECT s.IdCuenta, s.Ejercicio, s.Tipo, s.SaldoIni, {ColumnasImportes("s.")}\r\n" +
                                  $"FROM dbo.SaldosCuentas s\r\n" +
                                  $"JOIN dbo.Ejercicios e ON e.Id = s.Ejercicio\r\n" +
                                  $"WHERE s.Tipo IN (2, 3) AND e.Ejercicio IN ({marcadoresAnios}){filtroMf}" })
                {
                    // Rows here are not ranked: every matching Tipo 2 or Tipo 3 row for the
                    // requested years is returned, one per account, exercise and type as stored.
                    comando.Parameters.AddRange(parametrosMf.ToArray());
                    using var lector = await comando.ExecuteReaderAsync(ct);
                    while (await lector.ReadAsync(ct))
                        flujos.Add(new SaldoCuentaContable(alias, lector.GetInt32(0), lector.GetInt32(1),
                            lector.GetInt32(2), Monto(lector, 3), LeerImportes(lector, 4)));
                }
            }
        }
        return new SaldosAlCorteContable(saldos, flujos);
    }

    /// <summary>Clave numérica Ejercicio*100+Periodo; el período 12 se toma como 13.</summary>
    public static int ClaveTopeMovimientos(PeriodoContable hasta) =>
        hasta.Anio * 100 + (hasta.Periodo == 12 ? 13 : hasta.Periodo);
}
