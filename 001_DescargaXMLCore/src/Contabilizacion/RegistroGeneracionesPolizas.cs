using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Registro de auditoría de la generación de pólizas contables.
///
/// <para>Cada generación deja un registro con la base, las pólizas producidas,
/// las rechazadas y los UUID fuente. En la generación siguiente esos UUID se
/// EXCLUYEN de la composición durante <see cref="DiasExclusion"/> días, para que
/// las pólizas no se traslapen en la contabilidad.</para>
///
/// <para>La BD la provee el contexto y la fecha la recibe como parámetro. Solo
/// decide la exclusión; no construye pólizas ni toca XML.</para>
/// </summary>
public sealed class RegistroGeneracionesPolizas
{
    /// <summary>Ventana de exclusión en días.</summary>
    public const int DiasExclusion = 30;

    private readonly AppDbContext _db;

    public RegistroGeneracionesPolizas(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Registra una generación con sus UUID fuente (normalizados a mayúsculas y
    /// deduplicados). Devuelve el Id de la generación creada.
    /// </summary>
    public async Task<int> RegistrarAsync(
        int empresaId,
        int usuarioId,
        string @base,
        int polizas,
        int rechazadas,
        IEnumerable<string> uuids,
        CancellationToken ct)
    {
        // The window compares ahoraUtc against this UtcNow value, so callers must pass UTC.
        var generacion = new GeneracionPoliza
        {
            EmpresaId = empresaId,
            UsuarioId = usuarioId,
            FechaUtc = DateTime.UtcNow,
            Base = @base,
            Polizas = polizas,
            Rechazadas = rechazadas,
            Cfdis = uuids
                .Select(Normalizar)
                .Where(u => u.Length > 0)
                .Distinct()
                .Select(u => new GeneracionPolizaCfdi { Uuid = u })
                .ToList(),
        };

        _db.GeneracionesPolizas.Add(generacion);
        // The Id is read only after saving, once the store-generated key is filled in.
        await _db.SaveChangesAsync(ct);
        return generacion.Id;
    }

    /// <summary>
    /// Particiona los UUID del paso en los que serán incluidos y los ya
    /// generados dentro de la ventana. Siempre informa los generados (para el
    /// reporte); solo los excluye de la composición si
    /// <paramref name="incluirGenerados"/> es false.
    ///
    /// <para>La comparación de UUID es independiente de mayúsculas (se
    /// normalizan antes de comparar).</para>
    /// </summary>
    public async Task<ResultadoExclusionGeneraciones> ExcluirYaGeneradosAsync(
        int empresaId,
        IReadOnlyCollection<string> uuids,
        bool incluirGenerados,
        DateTime ahoraUtc,
        CancellationToken ct)
    {
        // The lower bound is inclusive. For 31 March 12:00 it is 1 March 12:00, and a generation
        // at exactly that instant still counts.
        var desde = ahoraUtc.AddDays(-DiasExclusion);

        var recientes = await _db.GeneracionesPolizasCfdi
            .Where(c => c.Generacion.EmpresaId == empresaId
                && c.Generacion.FechaUtc >= desde)
            .Select(c => new { c.Uuid, c.Generacion.FechaUtc })
            .ToListAsync(ct);

        // Por UUID normalizado, la ocurrencia más reciente dentro de la ventana.
        var yaGenerados = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        foreach (var r in recientes)
        {
            var uuid = Normalizar(r.Uuid);
            // When a UUID appears in several generations, the latest date is reported. For
            // example, day 3 and day 20 give day 20.
            if (!yaGenerados.TryGetValue(uuid, out var fecha) || r.FechaUtc > fecha)
                yaGenerados[uuid] = r.FechaUtc;
        }

        var aIncluir = new List<string>();
        var excluidos = new List<GeneracionPrevia>();
        var hallados = new List<GeneracionPrevia>();

        // Each UUID is kept once, in its first spelling, and that spelling is what the returned
        // lists carry. Null and whitespace entries are dropped before Normalizar, which would
        // throw on null.
        foreach (var uuid in uuids.Where(u => !string.IsNullOrWhiteSpace(u)).DistinctBy(Normalizar))
        {
            if (yaGenerados.TryGetValue(Normalizar(uuid), out var fecha))
            {
                var hallado = new GeneracionPrevia(uuid, fecha);
                hallados.Add(hallado);

                // Found UUIDs are always in hallados. When incluirGenerados is true, they also go
                // to aIncluir.
                if (!incluirGenerados)
                    excluidos.Add(hallado);
                else
                    aIncluir.Add(uuid);
            }
            else
            {
                aIncluir.Add(uuid);
            }
        }

        return new ResultadoExclusionGeneraciones(aIncluir, excluidos, hallados);
    }

    private static string Normalizar(string uuid) => uuid.Trim().ToUpperInvariant();
}
