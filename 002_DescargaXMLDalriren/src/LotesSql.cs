using System.Data;
using Microsoft.Data.SqlClient;

namespace DescargaXML.Dalriren;

/// <summary>
/// Auxiliares para consultar la base contable por lotes.
/// </summary>
public static class LotesSql
{
    /// <summary>Valores por lote en consultas contra la base contable.</summary>
    public const int TamanoLote = 50;

    /// <summary>Parte una colección en sublistas de a lo sumo <paramref name="tamano"/> elementos.</summary>
    public static IReadOnlyList<IReadOnlyList<T>> Particionar<T>(IReadOnlyCollection<T> valores, int tamano)
    {
        // A size of zero would never advance the loop index.
        if (tamano <= 0)
            throw new ArgumentOutOfRangeException(nameof(tamano), "El tamaño de lote debe ser mayor que cero.");

        // Existing lists are used as they are. Empty input gives no batches. Example: 120 values
        // in batches of 50 give 50, 50 and 20.
        var lista = valores as IReadOnlyList<T> ?? valores.ToList();
        var lotes = new List<IReadOnlyList<T>>();
        for (var i = 0; i < lista.Count; i += tamano)
            lotes.Add(lista.Skip(i).Take(tamano).ToList());
        return lotes;
    }

    /// <summary>
    /// Fragmento de cláusula <c>IN</c> con un parámetro por valor
    /// (<paramref name="prefijo"/><c>0</c>, <paramref name="prefijo"/><c>1</c>...).
    /// Con <paramref name="tamano"/> ≤ 0 el parámetro se crea sin tamaño.
    /// </summary>
    public static (string Clausula, List<SqlParameter> Parametros) ClausulaIn<T>(
        string prefijo, IReadOnlyList<T> valores, SqlDbType tipo, int tamano)
    {
        var marcadores = new List<string>(valores.Count);
        var parametros = new List<SqlParameter>(valores.Count);
        for (var i = 0; i < valores.Count; i++)
        {
            // With prefix "r" and three values this yields "@r0,@r1,@r2". Prefixes must differ
            // between clauses in one command, or parameter names collide.
            var marcador = $"@{prefijo}{i}";
            marcadores.Add(marcador);
            var parametro = tamano > 0
                ? new SqlParameter(marcador, tipo, tamano)
                : new SqlParameter(marcador, tipo);
            parametro.Value = valores[i]!;
            parametros.Add(parametro);
        }
        return (string.Join(",", marcadores), parametros);
    }
}
