using DescargaXML.Core.Datos;
using DescargaXML.Core.Facilidades;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Lectura de las exclusiones de la obligación de opinión IMSS por empresa
/// y ejercicio, y la decisión de si un período se evalúa.
/// </summary>
public static class ExclusionesOpinionImss
{
    /// <summary>
    /// Exclusiones por empresa en un solo viaje a la BD, para no consultar en
    /// cada iteración del bucle por empresa y período.
    /// </summary>
    public static async Task<Dictionary<int, List<ExclusionVigente>>> DeAsync(
        AppDbContext db, IReadOnlyCollection<int> empresaIds,
        int ejercicioDesde, int ejercicioHasta, CancellationToken ct)
    {
        // Contains on the id collection is translated to an IN list; an empty collection returns
        // no rows and an empty dictionary.
        var filas = await db.ExclusionesObligacion.AsNoTracking()
            .Where(e => empresaIds.Contains(e.EmpresaId)
                        && e.Obligacion == ObligacionEvaluada.OpinionImss
                        && e.Ejercicio >= ejercicioDesde && e.Ejercicio <= ejercicioHasta)
            .Select(e => new
            {
                e.EmpresaId, e.Ejercicio, Clave = e.Regla == null ? null : e.Regla.Clave,
                e.Nota, e.ReactivadaDesdeMes
            })
            .ToListAsync(ct);

        // Companies without exclusions get no key, and Aplicable treats a missing key as no
        // exclusion. A row with no rule is stored under the key "Otra".
        return filas.GroupBy(f => f.EmpresaId)
            .ToDictionary(g => g.Key, g => g.Select(f => new ExclusionVigente(
                    ObligacionEvaluada.OpinionImss, f.Ejercicio, f.Clave ?? "Otra",
                    f.Nota, f.ReactivadaDesdeMes))
                .ToList());
    }

    /// <summary>
    /// La exclusión que cubre a este período, si hay.
    /// </summary>
    public static ExclusionVigente? Aplicable(
        Dictionary<int, List<ExclusionVigente>> porEmpresa,
        int empresaId, int ejercicio, int periodo)
        => porEmpresa.TryGetValue(empresaId, out var items)
            ? ReglasExclusion.Aplicable(items, ObligacionEvaluada.OpinionImss, ejercicio, periodo)
            : null;

    /// <summary>
    /// Si evaluar una (empresa, período): sin exclusión vigente, o con ella
    /// cuando hay nómina no asimilada.
    /// </summary>
    public static bool SeEvalua(bool exclusionVigente, bool nominaNoAsimilada)
        => !exclusionVigente || nominaNoAsimilada;

    /// <summary>
    /// Filtro de la exclusión que cubre a un mes del ejercicio: la del mismo
    /// ejercicio que no se reactivó en ese mes o antes.
    /// </summary>
    public static System.Linq.Expressions.Expression<Func<ExclusionObligacion, bool>> VigenteEn(
        int ejercicio, int mes)
        => e => e.Obligacion == ObligacionEvaluada.OpinionImss
                && e.Ejercicio == ejercicio
                && (e.ReactivadaDesdeMes == null || mes < e.ReactivadaDesdeMes);
}
