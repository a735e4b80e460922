using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>Qué empresas ya pidieron contabilidad electrónica alguna vez: las que tienen un envío
/// registrado o un intento exitoso en el portal.</summary>
public static class EmpresasConsultadas
{
    /// <summary>
    /// The result is the union of companies with any envío and companies with any successful
    /// attempt, at any date and with or without a message. Ids outside empresaIds never appear.
    /// Empty input gives an empty set.
    /// </summary>
    public static async Task<HashSet<int>> DeAsync(
        AppDbContext db, IReadOnlyCollection<int> empresaIds, CancellationToken ct)
    {
        // Distinct runs in the database, and the two queries are separate round trips.
        var conEnvios = await db.EnviosContabilidad.AsNoTracking()
            .Where(e => empresaIds.Contains(e.EmpresaId)).Select(e => e.EmpresaId).Distinct()
            .ToListAsync(ct);
        var conIntento = await db.IntentosPortalSat.AsNoTracking()
            .Where(i => empresaIds.Contains(i.EmpresaId) && i.TipoDocumento == TipoDocumentoPortalSat.ContabilidadElectronica
                && i.Estado == EstadoIntentoPortalSat.Exitoso).Select(i => i.EmpresaId).Distinct()
            .ToListAsync(ct);
        var intentaronUno = new HashSet<int>(conEnvios);
        intentaronUno.UnionWith(conIntento);
        return intentaronUno;
    }
}
