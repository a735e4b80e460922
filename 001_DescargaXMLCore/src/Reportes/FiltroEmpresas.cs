/*
 * Restricts CFDI queries to selected companies and lists the RFCs of active companies. In both
 * methods an empty id list means every company.
 */
using System.Linq;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Reportes;
public static class FiltroEmpresas
{
    /// <summary>
    /// An empty id list means no company restriction.
    /// </summary>
    public static IQueryable<CfdiDescargado> PorEmpresas(this IQueryable<CfdiDescargado> consulta, IReadOnlyCollection<int> empresaIds) =>
        empresaIds.Count == 0 ? consulta : consulta.Where(c => empresaIds.Contains(c.EmpresaId));

    /// <summary>
    /// Returns distinct RFCs in ascending order, skipping null and blank ones. The query runs
    /// without change tracking and honours the cancellation token.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RfcsAsync(AppDbContext db, IReadOnlyCollection<int> empresaIds, CancellationToken ct)
    {
        IQueryable<Empresa> q = db.Empresas
            .AsNoTracking()
            .Where(e => e.Activa)
            .Where(e => e.Rfc != null && e.Rfc.Trim() != "");
        if (empresaIds.Count > 0)
            q = q.Where(e => empresaIds.Contains(e.Id));
        return await q.Select(e => e.Rfc!).Distinct().OrderBy(r => r).ToListAsync(ct);
    }
}
