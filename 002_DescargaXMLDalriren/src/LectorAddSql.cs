using DescargaXML.Core.Servicios;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace DescargaXML.Dalriren;

/// <summary>
/// Consulta directa al ADD (SQL Server) para averiguar si una empresa ya publicó un UUID y cuál es su
/// <c>GuidDocument</c>.
/// </summary>
public sealed class LectorAddSql(IOptions<DalrirenOptions> opciones) : ILectorAdd
{
    /// <summary>
    /// <c>GuidDocument</c> y estatus de digitalización de un comprobante por UUID exacto.
    /// </summary>
    private const string Consulta = """
        SELECT TOP 1 c.GuidDocument, d.MetadataEstatusApp
        FROM dbo.Comprobante c
        JOIN dbo.Documento d ON d.GuidDocument = c.GuidDocument
        WHERE c.UUID = @uuid
        """;

    /// <summary>
    /// Igual que <see cref="Consulta"/> pero contra <c>dbo.Retenciones</c>, comparando con
    /// <c>UPPER(r.UUID)</c> y el parámetro en mayúsculas.
    /// </summary>
    private const string ConsultaRetencion = """
        SELECT TOP 1 r.GuidDocument, d.MetadataEstatusApp
        FROM dbo.Retenciones r
        JOIN dbo.Documento d ON d.GuidDocument = r.GuidDocument
        WHERE UPPER(r.UUID) = @uuid
        """;

    private const string ConsultaExisteBase = "SELECT 1 FROM sys.databases WHERE name = @nombre";

    /// <summary>
    /// Resuelve muchos UUIDs en una sola consulta con <c>IN (@u0, @u1, ...)</c> en lugar de un viaje de
    /// red por UUID. <c>{0}</c> es la lista de parámetros del lote.
    /// </summary>
    private const string ConsultaVarios = """
        SELECT c.UUID, c.GuidDocument, d.MetadataEstatusApp
        FROM dbo.Comprobante c
        JOIN dbo.Documento d ON d.GuidDocument = c.GuidDocument
        WHERE c.UUID IN ({0})
        """;

    /// <summary>
    /// Igual que <see cref="ConsultaVarios"/> pero contra <c>dbo.Retenciones</c>, comparando con
    /// <c>UPPER(r.UUID)</c> y un lote construido sobre UUIDs en mayúsculas.
    /// </summary>
    private const string ConsultaRetencionesVarios = """
        SELECT r.UUID, r.GuidDocument, d.MetadataEstatusApp
        FROM dbo.Retenciones r
        JOIN dbo.Documento d ON d.GuidDocument = r.GuidDocument
        WHERE UPPER(r.UUID) IN ({0})
        """;

    private readonly DalrirenOptions _opciones = opciones.Value;

    /// <summary>
    /// Construye la cadena de conexión reemplazando el placeholder de base de datos por el GUID de la
    /// empresa. Rechaza guids no normalizables.
    /// </summary>
    public static string CadenaConexion(string plantilla, string guidEmpresa)
    {
        if (!Guid.TryParse(guidEmpresa, out var guid))
        {
            throw new ArgumentException($"GuidEmpresaDalriren inválido: '{guidEmpresa}'.", nameof(guidEmpresa));
        }

        // "D" formatting normalizes any accepted form, e.g.
        // "{3F2504E0-4F89-41D3-9A0C-0305E82C3301}" becomes "3f2504e0-4f89-41d3-9a0c-0305e82c3301";
        // only a parsed Guid reaches the connection string.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, plantilla, guid.ToString("D"));
    }

    /// <summary>
    /// Obtiene la base de retenciones a partir de la de comprobantes (<c>..._metadata</c> de
    /// <c>document_</c> -> <c>other_</c>): las retenciones viven aparte del resto de documentos.
    /// </summary>
    public static string PlantillaOtros(string plantillaAdd)
    {
        // Without this check Replace would return the template unchanged and retention queries
        // would silently hit the comprobante base.
        if (!plantillaAdd.Contains("document_{0}_metadata", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("La plantilla del ADD no tiene la forma document_{0}_metadata.");
        }

        return plantillaAdd.Replace("document_{0}_metadata", "other_{0}_metadata", StringComparison.Ordinal);
    }

    public async Task<DocumentoAdd?> BuscarPorUuidAsync(string guidEmpresa, string uuid, CancellationToken ct)
    {
        await using var conexion = new SqlConnection(CadenaConexion(_opciones.PlantillaConexionAdd, guidEmpresa));
        await conexion.OpenAsync(ct);

        // The UUID is trimmed, lower-cased and compared exactly with c.UUID; the retention lookup
        // upper-cases both sides instead.
        await using var comando = new SqlCommand(Consulta, conexion);
        // Tamaño explícito (en vez de AddWithValue) para que el plan del servidor pueda compartirse.
        comando.Parameters.Add(new SqlParameter("@uuid", System.Data.SqlDbType.VarChar, 50) { Value = uuid.Trim().ToLowerInvariant() });
        await using var lector = await comando.ExecuteReaderAsync(ct);
        if (!await lector.ReadAsync(ct))
        {
            return null;
        }

        // GetValue with Convert.ToString reads GuidDocument whether the column is uniqueidentifier
        // or text.
        var guidDocument = Convert.ToString(lector.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!;
        var estatus = lector.IsDBNull(1) ? null : lector.GetString(1);
        return new DocumentoAdd(guidDocument, estatus);
    }

    public async Task<DocumentoAdd?> BuscarRetencionPorUuidAsync(string guidEmpresa, string uuid, CancellationToken ct)
    {
        var cadena = CadenaConexion(PlantillaOtros(_opciones.PlantillaConexionAdd), guidEmpresa);
        await using var conexion = new SqlConnection(cadena);
        try
        {
            await conexion.OpenAsync(ct);
        }
        catch (SqlException ex) when (ex.Number is 911 or 4060)
        {
            // A missing or inaccessible other_ base surfaces as BaseAddNoDisponibleException so
            // callers can tell it from other SQL failures; the comprobante lookups do not
            // translate these errors.
            throw new BaseAddNoDisponibleException(guidEmpresa);
        }

        await using var comando = new SqlCommand(ConsultaRetencion, conexion);
        comando.Parameters.Add(new SqlParameter("@uuid", System.Data.SqlDbType.VarChar, 50) { Value = uuid.Trim().ToUpperInvariant() });
        await using var lector = await comando.ExecuteReaderAsync(ct);
        if (!await lector.ReadAsync(ct))
        {
            return null;
        }

        var guidDocument = Convert.ToString(lector.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!;
        var estatus = lector.IsDBNull(1) ? null : lector.GetString(1);
        return new DocumentoAdd(guidDocument, estatus);
    }

    public async Task<bool> ExisteAddAsync(string guidEmpresa, CancellationToken ct)
    {
        if (!Guid.TryParse(guidEmpresa, out var guid))
        {
            throw new ArgumentException($"GuidEmpresaDalriren inválido: '{guidEmpresa}'.", nameof(guidEmpresa));
        }

        // Uses the general connection, not the company's own base, because that base may not
        // exist; any row from sys.databases means it does.
        await using var conexion = new SqlConnection(_opciones.ConexionGenerales);
        await conexion.OpenAsync(ct);

        await using var comando = new SqlCommand(ConsultaExisteBase, conexion);
        comando.Parameters.Add(new SqlParameter("@nombre", System.Data.SqlDbType.NVarChar, 128) { Value = NombreBaseAdd(guid) });
        var resultado = await comando.ExecuteScalarAsync(ct);
        return resultado is not null;
    }

    /// <summary>
    /// Must match the name the document_{0}_metadata template resolves to, e.g.
    /// document_3f2504e0-4f89-41d3-9a0c-0305e82c3301_metadata.
    /// </summary>
    public static string NombreBaseAdd(Guid guid) =>
        "document_" + guid.ToString("D").ToLowerInvariant() + "_metadata";

    /// <summary>
    /// Fifty parameters per command stays far below SQL Server's limit of 2100 parameters per
    /// request; 120 UUIDs run as three commands of 50, 50 and 20.
    /// </summary>
    private const int LoteMaximo = 50;

    public async Task<IReadOnlyDictionary<string, DocumentoAdd>> BuscarVariosPorUuidAsync(
        string guidEmpresa,
        IReadOnlyCollection<string> uuids,
        CancellationToken ct)
    {
        var resultado = new Dictionary<string, DocumentoAdd>();
        // Returning early skips opening a connection and avoids building an empty IN () list,
        // which SQL Server rejects.
        if (uuids.Count == 0)
        {
            return resultado;
        }

        await using var conexion = new SqlConnection(CadenaConexion(_opciones.PlantillaConexionAdd, guidEmpresa));
        await conexion.OpenAsync(ct);

        // Normalizing before Distinct folds " ABC " and "abc" into one parameter; comprobantes are
        // then matched exactly against the lower-case form.
        var normalizados = uuids.Select(u => u.Trim().ToLowerInvariant()).Distinct().ToList();
        await LeerLotesAsync(conexion, normalizados, ConsultaVarios, resultado, ct);
        return resultado;
    }

    public async Task<IReadOnlyDictionary<string, DocumentoAdd>> BuscarRetencionesPorUuidAsync(
        string guidEmpresa,
        IReadOnlyCollection<string> uuids,
        CancellationToken ct)
    {
        var resultado = new Dictionary<string, DocumentoAdd>();
        if (uuids.Count == 0)
        {
            return resultado;
        }

        var cadena = CadenaConexion(PlantillaOtros(_opciones.PlantillaConexionAdd), guidEmpresa);
        await using var conexion = new SqlConnection(cadena);
        try
        {
            await conexion.OpenAsync(ct);
        }
        catch (SqlException ex) when (ex.Number is 911 or 4060)
        {
            // 911 y 4060 son la forma en que SQL Server reporta una base inexistente o inaccesible.
            throw new BaseAddNoDisponibleException(guidEmpresa);
        }

        // Upper case here because ConsultaRetencionesVarios applies UPPER to the stored column.
        var normalizados = uuids.Select(u => u.Trim().ToUpperInvariant()).Distinct().ToList();
        await LeerLotesAsync(conexion, normalizados, ConsultaRetencionesVarios, resultado, ct);
        return resultado;
    }

    /// <summary>
    /// Arma la consulta de un lote sustituyendo el placeholder <c>{0}</c> con la lista del <c>IN</c>.
    /// </summary>
    public static string ArmarConsultaLote(string plantillaSql, string clausula) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, plantillaSql, clausula);

    /// <summary>
    /// Recorre los UUIDs en lotes de <see cref="LoteMaximo"/> y va agregando las filas encontradas al
    /// diccionario de resultado, con la clave del UUID en mayúsculas.
    /// </summary>
    private static async Task LeerLotesAsync(
        SqlConnection conexion,
        IReadOnlyList<string> uuids,
        string plantillaSql,
        Dictionary<string, DocumentoAdd> resultado,
        CancellationToken ct)
    {
        foreach (var lote in LotesSql.Particionar(uuids, LoteMaximo))
        {
            var (clausula, parametros) = LotesSql.ClausulaIn("u", lote, System.Data.SqlDbType.VarChar, 50);
            await using var comando = new SqlCommand(ArmarConsultaLote(plantillaSql, clausula), conexion);
            comando.Parameters.AddRange(parametros.ToArray());

            await using var lector = await comando.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // Keys are always upper case, even for comprobantes looked up in lower case, so
                // callers index both dictionaries the same way.
                var uuid = lector.GetString(0).Trim().ToUpperInvariant();
                var guidDocument = Convert.ToString(lector.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)!;
                var estatus = lector.IsDBNull(2) ? null : lector.GetString(2);
                // First row wins: a UUID that appears more than once, or in several casings that
                // UPPER folds together, keeps the first row read and never throws on the repeat.
                resultado.TryAdd(uuid, new DocumentoAdd(guidDocument, estatus));
            }
        }
    }
}
