using DescargaXML.Core.Datos;
using DescargaXML.Core.Facilidades;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>
/// Exclusiones de la obligación de Contabilidad electrónica sobre el motor
/// genérico de exclusiones. Las filas sin regla se leen con la clave "Otra".
/// </summary>
public static class ExclusionesContabilidad
{
    /// <summary>
    /// Lee las exclusiones GUARDADAS de las empresas dadas, traducidas a
    /// <see cref="ExclusionVigente"/>, con una sola consulta agrupada por empresa.
    /// </summary>
    public static async Task<Dictionary<int, List<ExclusionVigente>>> DeAsync(
        AppDbContext db,
        IReadOnlyCollection<int> empresaIds,
        int ejercicioDesde,
        int ejercicioHasta,
        CancellationToken ct)
    {
        // One untracked query covers every company and every fiscal year in the inclusive range
        // ejercicioDesde..ejercicioHasta.
        var filas = await db.ExclusionesObligacion.AsNoTracking()
            .Where(e => empresaIds.Contains(e.EmpresaId)
                        && e.Obligacion == ObligacionEvaluada.ContabilidadElectronica
                        && e.Ejercicio >= ejercicioDesde
                        && e.Ejercicio <= ejercicioHasta)
            .Select(e => new
            {
                e.EmpresaId,
                e.Ejercicio,
                Clave = e.Regla == null ? null : e.Regla.Clave,
                e.Nota,
                e.ReactivadaDesdeMes,
            })
            .ToListAsync(ct);

        // Companies without rows get no key at all. Rows without a rule are read with the key
        // "Otra", so they still exclude.
        return filas
            .GroupBy(f => f.EmpresaId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(f => new ExclusionVigente(
                        ObligacionEvaluada.ContabilidadElectronica,
                        f.Ejercicio,
                        f.Clave ?? "Otra",
                        f.Nota,
                        f.ReactivadaDesdeMes))
                    .ToList());
    }

    /// <summary>
    /// La exclusión vigente para una empresa en un periodo, o null.
    /// </summary>
    public static ExclusionVigente Aplicable(
        Dictionary<int, List<ExclusionVigente>> porEmpresa,
        int empresaId,
        int ejercicio,
        int periodo)
    {
        // A company missing from the dictionary has no exclusion. For the others, picking the
        // applicable entry is left to ReglasExclusion.Aplicable.
        if (!porEmpresa.TryGetValue(empresaId, out var lista))
        {
            return null;
        }

        return ReglasExclusion.Aplicable(
            lista,
            ObligacionEvaluada.ContabilidadElectronica,
            ejercicio,
            periodo);
    }
}
