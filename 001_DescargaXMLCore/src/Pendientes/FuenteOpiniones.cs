/*
 * Loads all of one company's compliance opinions and groups them by institution, keeping only the
 * latest download in each group. Each institution whose latest opinion is not Positiva yields one
 * high-severity pending item, keyed "Imss" or "Sat", with no fiscal year or period.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Opinion de cumplimiento del SAT o del IMSS negativa o no clasificada.
/// Lee la ultima bajada de cada institucion: una positiva posterior apaga el pendiente.
/// </summary>
public sealed class FuenteOpiniones : IFuentePendientes
{
    private readonly AppDbContext _db;

    public FuenteOpiniones(AppDbContext db) => _db = db;

    public FuentePendientes Fuente => FuentePendientes.Opiniones;

    public async Task<IReadOnlyList<PendienteDetectado>> DetectarAsync(
        Empresa empresa, DateOnly hoyMexico, CancellationToken ct)
    {
        // Only four columns are read from the database; grouping and ordering then run in memory.
        var opiniones =
            await _db.OpinionesCumplimiento
                .AsNoTracking()
                .Where(o => o.EmpresaId == empresa.Id)
                .Select(o => new
                {
                    o.Id,
                    o.Institucion,
                    o.Sentido,
                    o.DescargadaUtc,
                })
                .ToListAsync(ct);

        var lista = new List<PendienteDetectado>();

        foreach (var grupo in opiniones.GroupBy(o => o.Institucion))
        {
            // Ties on DescargadaUtc go to the higher Id, so the pick is deterministic; First
            // cannot throw because every group holds at least one row.
            var ultima = grupo
                .OrderByDescending(o => o.DescargadaUtc)
                .ThenByDescending(o => o.Id)
                .First();

            if (ultima.Sentido == SentidoOpinion.Positiva)
                continue;

            // Any institution other than Imss is shown as SAT.
            string institucion = grupo.Key == InstitucionOpinion.Imss ? "IMSS" : "SAT";
            string resultado = ultima.Sentido == SentidoOpinion.Negativa
                ? "negativa"
                : "con sentido no reconocido";
            // The UTC instant is converted to Mexico time first, so the date shown is the local
            // day.
            string fecha = HoraMexico.DesdeUtc(ultima.DescargadaUtc).ToString("dd/MM/yyyy");

            lista.Add(new PendienteDetectado(
                TipoPendiente.OpinionNegativa,
                Clave: grupo.Key == InstitucionOpinion.Imss ? "Imss" : "Sat",
                Ejercicio: null,
                Periodo: null,
                SeveridadPendiente.Alta,
                Motivo: $"Opinión de cumplimiento del {institucion} {resultado} "
                      + $"(bajada el {fecha}).",
                Enlace: "/Opiniones"));
        }

        return lista;
    }
}
