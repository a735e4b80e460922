/*
 * Reconciles the installation's open pending items against what each source detects now. Each
 * source runs in turn. A failing source is logged, and its keys are marked as not evaluated.
 * Detections are grouped by type and key. Matching open rows are updated and the rest are
 * inserted. Open rows that were not seen and not protected are closed. A single SaveChangesAsync
 * at the end persists the logs, updates, inserts and closures together.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Evalúa los pendientes de la instalación con varias fuentes: abre los nuevos, actualiza los existentes
/// y cierra los que ya no se detectan. Si una fuente falla, sus claves no se cierran.
/// </summary>
public sealed class ServicioPendientesInstalacion
{
    private readonly AppDbContext _db;
    private readonly IReadOnlyList<IFuenteInstalacion> _fuentes;
    private readonly TimeProvider _reloj;

    public ServicioPendientesInstalacion(AppDbContext db, IEnumerable<IFuenteInstalacion> fuentes, TimeProvider reloj)
    {
        _db = db;
        _fuentes = fuentes.ToList();
        _reloj = reloj;
    }

    public async Task EvaluarAsync(CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Sources receive the current Mexico date, while every timestamp stored by this run uses
        // the UTC instant taken above.
        var hoy = VentanaPendientes.HoyMexico(_reloj);
        var detectados = new List<PendienteInstalacionDetectado>();
        var clavesSinEvaluar = new HashSet<(TipoPendiente, string)>();
        foreach (var fuente in _fuentes)
            try { detectados.AddRange(await fuente.DetectarAsync(hoy, ct)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Keys of a failed source keep their open items from being closed in this run.
                clavesSinEvaluar.UnionWith(fuente.Claves);
                _db.Logs.Add(new LogEvento { TimestampUtc = ahora, Tipo = TipoEvento.Pendientes, Exito = false,
                    Mensaje = TextoPendiente.Recortar($"Pendientes de la instalación ({fuente.GetType().Name}): {ex.Message}", 4000) });
            }

        // Only open rows are loaded, so a key that reappears after being closed gets a new row.
        // ToDictionary throws if two open rows share a type and key.
        var abiertos = await _db.PendientesInstalacion.Where(p => p.Estado == EstadoPendiente.Abierto).ToListAsync(ct);
        var existentes = abiertos.ToDictionary(p => (p.Tipo, p.Clave));
        var vistos = new HashSet<(TipoPendiente, string)>();

        // When a key is detected more than once, the highest severity wins. For example,
        // severities 1 and 3 keep the item with 3, and on a tie the first one detected is kept.
        foreach (var d in detectados.GroupBy(d => (d.Tipo, d.Clave)).Select(g => g.OrderByDescending(x => x.Severidad).First()))
        {
            vistos.Add((d.Tipo, d.Clave));
            var motivo = TextoPendiente.Recortar(d.Motivo, ReconciliadorPendientes.MaxMotivo);
            var enlace = TextoPendiente.Recortar(d.Enlace, ReconciliadorPendientes.MaxEnlace);
            if (existentes.TryGetValue((d.Tipo, d.Clave), out var p))
            {
                p.Motivo = motivo; p.Enlace = enlace; p.Severidad = d.Severidad; p.ActualizadoUtc = ahora;
            }
            else _db.PendientesInstalacion.Add(new PendienteInstalacion
            {
                Tipo = d.Tipo, Clave = d.Clave, Severidad = d.Severidad, Motivo = motivo, Enlace = enlace,
                Estado = EstadoPendiente.Abierto, PrimeraVezUtc = ahora, ActualizadoUtc = ahora,
            });
        }

        // An open item is closed only if no source reported it and no failed source claimed its
        // key.
        foreach (var p in abiertos.Where(p => !vistos.Contains((p.Tipo, p.Clave)) && !SinEvaluar(clavesSinEvaluar, p)))
        {
            p.Estado = EstadoPendiente.Cerrado; p.CerradoUtc = ahora; p.MotivoCierre = YaNoSeDetecta;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A failed source that lists (type, "*") protects every open item of that type, whatever its
    /// key.
    /// </summary>
    private static bool SinEvaluar(HashSet<(TipoPendiente, string)> sinEvaluar, PendienteInstalacion p)
        => sinEvaluar.Contains((p.Tipo, p.Clave)) || sinEvaluar.Contains((p.Tipo, Comodin));

    public const string YaNoSeDetecta = "Ya no se detecta";
    public const string Comodin = "*";
}
