/*
 * Reads the company directory table from the master database, either as a full list or as a lookup
 * of one company by GUID. Each method opens its own connection, runs one query and normalizes the
 * row. The GUID is formatted as "D", the name is trimmed, the RFC is trimmed and uppercased, and
 * NULL text becomes an empty string.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Dalriren;

/// <summary>
/// Consulta el catálogo "DatabaseDirectory" de la base maestra para listar y buscar empresas.
/// </summary>
public sealed class LectorEmpresasDalriren : ILectorEmpresasDalriren
{
    private const string Consulta = """
        SELECT GuidCompany, NombreEmpresa, RFC
        FROM dbo.DatabaseDirectory
        ORDER BY NombreEmpresa
        """;

    // Búsqueda de una empresa por GUID.
    private const string ConsultaUna = """
        SELECT GuidCompany, NombreEmpresa, RFC
        FROM dbo.DatabaseDirectory
        WHERE GuidCompany = @guid
        """;

    private readonly DalrirenOptions _opciones;

    /// <summary>
    /// The options are read once here, and every later query uses the same directory connection
    /// string.
    /// </summary>
    public LectorEmpresasDalriren(IOptions<DalrirenOptions> opciones)
    {
        _opciones = opciones.Value;
    }

    public async Task<IReadOnlyList<EmpresaDalriren>> ListarAsync(CancellationToken ct)
    {
        var resultado = new List<EmpresaDalriren>();
        await using var conexion = new SqlConnection(_opciones.ConexionDirectorio);
        await conexion.OpenAsync(ct);
        await using var comando = new SqlCommand(Consulta, conexion);
        await using var lector = await comando.ExecuteReaderAsync(ct);
        while (await lector.ReadAsync(ct))
        {
            // The "D" format gives the hyphenated 36-character form with no braces, which matches
            // what BuscarAsync returns.
            var guid = lector.GetGuid(0).ToString("D", CultureInfo.InvariantCulture);
            var nombre = lector.IsDBNull(1) ? "" : lector.GetString(1).Trim();
            var rfc = lector.IsDBNull(2) ? "" : lector.GetString(2).Trim().ToUpperInvariant();
            resultado.Add(new EmpresaDalriren(guid, nombre, rfc));
        }
        return resultado;
    }

    public async Task<EmpresaDalriren?> BuscarAsync(string guidEmpresa, CancellationToken ct)
    {
        // An unparsable GUID throws ArgumentException before any connection is opened.
        if (!Guid.TryParse(guidEmpresa, out var guid))
            throw new ArgumentException(
                $"GuidEmpresaDalriren inválido: '{guidEmpresa}'.",
                nameof(guidEmpresa));

        await using var conexion = new SqlConnection(_opciones.ConexionDirectorio);
        await conexion.OpenAsync(ct);
        await using var comando = new SqlCommand(ConsultaUna, conexion);
        // A UniqueIdentifier parameter makes the query compare GUID values rather than text, so
        // differences in case or braces in the input do not matter.
        comando.Parameters.Add(new SqlParameter("@guid", SqlDbType.UniqueIdentifier) { Value = guid });
        await using var lector = await comando.ExecuteReaderAsync(ct);
        // When no row is found the method returns null. Only the first row is read.
        if (!await lector.ReadAsync(ct)) return null;

        var nombre = lector.IsDBNull(1) ? "" : lector.GetString(1).Trim();
        var rfc = lector.IsDBNull(2) ? "" : lector.GetString(2).Trim().ToUpperInvariant();
        // The GUID comes from the database rather than from the caller's string, so input such as
        // "{ABC...}" comes back in the same canonical form that ListarAsync uses.
        var guidCanonical = lector.GetGuid(0).ToString("D", CultureInfo.InvariantCulture);
        return new EmpresaDalriren(guidCanonical, nombre, rfc);
    }
}
